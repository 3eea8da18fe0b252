using ObjCRuntime;
using UIKit;

namespace SecureText;

public class Program
{
    // This is the main entry point of the application.
    // If you want to use a different Application Delegate class from "AppDelegate"
    // you can specify it here.
    static void Main(string[] args)
    {
        // Hands control to UIKit, which creates the AppDelegate registered below.
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}

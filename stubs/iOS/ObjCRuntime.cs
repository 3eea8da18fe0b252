// Stand-in for iOS's ObjCRuntime namespace; the app imports it but calls nothing in it.
namespace ObjCRuntime;

public static class Runtime
{
}

// Stand-in for Il2CppInterop.Runtime.Injection.ClassInjector: registering a managed class does nothing here.
namespace Il2CppInterop.Runtime.Injection;

public static class ClassInjector
{
    public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

    public static void RegisterTypeInIl2Cpp(Type type) { }
}

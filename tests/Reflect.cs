using System.Reflection;

namespace PriceWeighting.Tests
{
    // Calls a script's private rule method, the way only the script itself can.
    internal static class Reflect
    {
        public static T Call<T>(object script, string method, params object[] args)
        {
            // Only non-public instance methods match, and a wrong name leaves info null.
            MethodInfo info = script.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            return (T)info.Invoke(script, args);
        }
    }
}

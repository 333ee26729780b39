// Stand-in for System.Activities (ActivityContext, CodeActivityContext) of the .NET Framework,
// which Mono lacks. It holds just the members 001_Storage calls; no workflow runtime behind them.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyTitle("System.Activities stand-in")]

namespace System.Activities
{
    /// <summary>Context of a running activity: hands out the extensions the host registered.</summary>
    public class ActivityContext
    {
        private readonly Func<Type, object> extensions;

        public ActivityContext(Func<Type, object> extensions)
        {
            this.extensions = extensions;
        }

        public T GetExtension<T>() where T : class
        {
            return extensions?.Invoke(typeof(T)) as T;
        }
    }

    /// <summary>Context handed to CodeActivity.Execute.</summary>
    public sealed class CodeActivityContext : ActivityContext
    {
        public CodeActivityContext(Func<Type, object> extensions) : base(extensions)
        {
        }
    }
}

/*
 * Shared factory, one per type, that builds a T for a line through reflection. T needs a public
 * constructor taking a single MetaTextLine, as QuickFixDeleteLine has; otherwise Create throws at
 * run time.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFixFactory<T> : IQuickFixActionFactory where T : IQuickFixAction
    {
        public static QuickFixFactory<T> Instance
        {
            get { return FInstance; }
        }

        public IQuickFixAction Create(MetaTextLine root)
        {
            var result = System.Activator.CreateInstance(typeof(T), new object[] { root });
            return (IQuickFixAction)result;
        }

        private static readonly QuickFixFactory<T> FInstance = new QuickFixFactory<T>();
    }
}

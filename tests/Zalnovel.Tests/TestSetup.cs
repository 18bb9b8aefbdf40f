using System.Runtime.CompilerServices;
using System.Text;

namespace Zalnovel.Tests
{
    internal static class TestSetup
    {
        // Code page 1251 is read and written by the library and the optimizer.
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}

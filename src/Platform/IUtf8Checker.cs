/*
 * Contract for testing a named file or a stream for valid UTF-8.
 */
using System.IO;

namespace Zalnovel.Platform
{
    public interface IUtf8Checker
    {
        bool Check(string fileName);

        bool IsUtf8(Stream stream);
    }
}

/*
 * Routes LibTiff error reports to trace output, building the text from the format string and its
 * arguments and prefixing the method name.
 */
namespace d_converter;
using System.Diagnostics;
using BitMiracle.LibTiff.Classic;

class MyErrorHandler : TiffErrorHandler
{
    public override void ErrorHandler(Tiff tif, string method, string format, params object[] args)
    {
        string message = string.Format(format, args);

        Trace.WriteLine("[LibTiff] Error in method " + method + ":" + message);
    }
}

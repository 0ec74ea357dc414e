/*
 * Wraps a native inference engine behind a handle. The constructor creates the engine from a file
 * path and throws if the returned handle is null. Run passes the input and output float arrays to
 * the native Infer call and returns its bool result. Dispose destroys the engine and zeroes the
 * handle.
 */
using System;
using System.Runtime.InteropServices;

public class TrtWrapper : IDisposable
{
    private IntPtr _handle; // 指向 C++ 的 EngineInstance

    // 导入 C++ 函数
    [DllImport("YourDll.dll", EntryPoint = "CreateEngine")]
    private static extern IntPtr CreateEngine(string enginePath);

    [DllImport("YourDll.dll", EntryPoint = "Infer")]
    private static extern bool Infer(IntPtr instance, float[] input, float[] output);

    [DllImport("YourDll.dll", EntryPoint = "DestroyEngine")]
    private static extern void DestroyEngine(IntPtr instance);

    public TrtWrapper(string enginePath)
    {
        _handle = CreateEngine(enginePath);
        if (_handle == IntPtr.Zero)
        {
            throw new Exception("Engine 初始化失败！");
        }
    }

    public bool Run(float[] input, float[] output)
    {
        return Infer(_handle, input, output);
    }

    public void Dispose()
    {
        DestroyEngine(_handle);
        _handle = IntPtr.Zero;
    }
}

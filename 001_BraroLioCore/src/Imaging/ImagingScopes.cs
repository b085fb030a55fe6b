using System.Runtime;

namespace BraroLio.Core.Imaging;

/// <summary>
/// 一次图片处理（单张或批量）的作用域。图片缓冲都在大对象堆上；最后一个作用域结束时压缩一次大对象堆并回收，
/// 把处理期间的峰值内存还给系统。作用域可以嵌套，也可以在多个线程上同时存在。
/// </summary>
public sealed class ImagingOperationScope : IDisposable
{
    private static int s_active;
    private int _disposed;

    private ImagingOperationScope() => Interlocked.Increment(ref s_active);

    public static ImagingOperationScope Begin() => new();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (Interlocked.Decrement(ref s_active) != 0) return;
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
    }
}

/// <summary>批量处理的作用域（见 <see cref="ImagingOperationScope"/>）。</summary>
public static class HeapTrim
{
    public static IDisposable BeginBatchTrim() => ImagingOperationScope.Begin();
}

/// <summary>解码多张源图的处理作用域（见 <see cref="ImagingOperationScope"/>）。</summary>
public static class ImageDecoderHost
{
    public static IDisposable BeginProcessScope() => ImagingOperationScope.Begin();
}

/// <summary>单张大图处理的作用域（见 <see cref="ImagingOperationScope"/>）。</summary>
public static class ImageParallelism
{
    public static IDisposable UseSingleImage() => ImagingOperationScope.Begin();
}

/// <summary>多尺寸输出处理的作用域（见 <see cref="ImagingOperationScope"/>）。</summary>
public static class NativeImageLimits
{
    public static IDisposable Scope() => ImagingOperationScope.Begin();
}

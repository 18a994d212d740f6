/*
 * A dedicated render thread has libmpv draw each video frame straight into the back buffer of a
 * D3D11 swap chain shown by a SwapChainPanel, then presents it. The UI thread only measures the
 * panel and stores the wanted pixel size and scale under sizeGate. The render thread copies that
 * value, resizes the buffers and sets the scaling transform. It renders when mpv reports a new
 * frame or after a resize, so all swap-chain and render-context work stays on one thread.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Gardanor.Player.Mpv;

// The mpv render API draws into a D3D11 texture. Composition (SwapChainPanel) displays swap chains but
// never accepts frames from D3D11, so the render thread owns a swap chain, draws mpv's frame
// into its back buffer, presents it, and reports back to mpv so it can pace to display refresh.
internal sealed class VideoRenderer : IDisposable
{
    private const Format BufferFormat = Format.B8G8R8A8_UNorm;

    private readonly IntPtr mpv;
    private readonly ID3D11Device device;
    private readonly IDXGISwapChain1 swapChain;
    private readonly IntPtr context;
    private readonly Thread thread;
    private readonly AutoResetEvent wake = new(false);
    private readonly GCHandle self;
    private volatile bool stopping;

    private (int Width, int Height, float ScaleX, float ScaleY) wanted;
    private (int Width, int Height, float ScaleX, float ScaleY) current;

    private readonly object sizeGate = new();
    private SwapChainPanel? panel;

    /// <summary>
    /// The device, the swap chain and mpv's render context are made here, and the render thread
    /// starts at once; it waits until Attach gives the swap chain a size or mpv has a frame.
    /// </summary>
    public unsafe VideoRenderer(IntPtr mpv)
    {
        this.mpv = mpv;
        device = CreateDevice();
        swapChain = CreateSwapChain(device);
        self = GCHandle.Alloc(this);

        // The init parameter, like the FBO one, points to a slot holding the COM pointer.
        var devicePointer = stackalloc nint[1];
        *devicePointer = device.NativePointer;
        var apiType = Marshal.StringToCoTaskMemUTF8("d3d11");
        var parameters = stackalloc LibMpv.RenderParam[3];
        parameters[0] = new LibMpv.RenderParam { Type = LibMpv.RenderParamApiType, Data = apiType };
        parameters[1] = new LibMpv.RenderParam { Type = LibMpv.RenderParamD3D11InitParams, Data = (nint)devicePointer };
        parameters[2] = new LibMpv.RenderParam { Type = LibMpv.RenderParamInvalid, Data = nint.Zero };
        int created;
        try
        {
            created = LibMpv.RenderContextCreate(out context, mpv, parameters);
        }
        finally
        {
            Marshal.FreeCoTaskMem(apiType);
        }

        if (created < 0)
        {
            self.Free();
            swapChain.Dispose();
            device.Dispose();
            throw new InvalidOperationException("mpv_render_context_create: " + LibMpv.Utf8(LibMpv.ErrorString(created)));
        }

        LibMpv.RenderContextSetUpdateCallback(context, &OnUpdate, GCHandle.ToIntPtr(self));
        thread = new Thread(RenderLoop) { IsBackground = true, Name = "mpv render" };
        thread.Start();
    }

    /// <summary>
    /// A composition swap chain, the only kind a SwapChainPanel shows, made by the factory of the
    /// device's own adapter. It starts at the 16-pixel floor; Resize grows it.
    /// </summary>
    private static IDXGISwapChain1 CreateSwapChain(ID3D11Device device)
    {
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        dxgiDevice.GetAdapter(out IDXGIAdapter adapter).CheckError();
        using (adapter)
        {
            using var factory = adapter.GetParent<IDXGIFactory2>();
            var description = new SwapChainDescription1(16, 16, BufferFormat, false, Usage.RenderTargetOutput, 2,
                Scaling.Stretch, SwapEffect.FlipSequential, AlphaMode.Ignore, SwapChainFlags.None);
            return factory.CreateSwapChainForComposition(device, description);
        }
    }

    /// <summary>Shows the swap chain in the panel and follows the panel's size and scale.</summary>
    public void Attach(SwapChainPanel target)
    {
        panel = target;
        SetSwapChain(target, swapChain.NativePointer);
        target.SizeChanged += OnPanelSizeChanged;
        target.CompositionScaleChanged += OnCompositionScaleChanged;
        Resize();
    }

    /// <summary>Lets go of the panel on the UI thread; the render thread keeps running until Dispose.</summary>
    public void Detach()
    {
        if (panel is not { } target)
        {
            return;
        }

        target.SizeChanged -= OnPanelSizeChanged;
        target.CompositionScaleChanged -= OnCompositionScaleChanged;
        SetSwapChain(target, nint.Zero);
        panel = null;
    }

    // ISwapChainPanelNative, the panel's COM side (microsoft.ui.xaml.media.dxinterop.h).
    private static readonly Guid SwapChainPanelNative = new("63aad0b8-7c24-40ff-85a8-640d944cc325");

    /// <summary>ISwapChainPanelNative::SetSwapChain, the first method after IUnknown's three.</summary>
    private static unsafe void SetSwapChain(SwapChainPanel target, nint chain)
    {
        var unknown = ((WinRT.IWinRTObject)target).NativeObject.ThisPtr;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in SwapChainPanelNative, out var native));
        try
        {
            var setSwapChain = (delegate* unmanaged[Stdcall]<nint, nint, int>)(*(void***)native)[3];
            Marshal.ThrowExceptionForHR(setSwapChain(native, chain));
        }
        finally
        {
            Marshal.Release(native);
        }
    }

    /// <summary>
    /// Picks the non-software adapter with the most dedicated video memory; on a tie the earlier
    /// one is kept, because equal memory is skipped. Between 128 MB and 8 GB, the 8 GB adapter
    /// wins.
    /// </summary>
    private static ID3D11Device CreateDevice()
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

        IDXGIAdapter1? best = null;
        ulong bestMemory = 0;
        for (uint i = 0; factory.EnumAdapters1(i, out IDXGIAdapter1 adapter).Success; i++)
        {
            AdapterDescription1 description = adapter.Description1;
            ulong memory = description.DedicatedVideoMemory;
            if ((description.Flags & AdapterFlags.Software) != 0 || (best is not null && bestMemory >= memory))
            {
                adapter.Dispose();
                continue;
            }

            best?.Dispose();
            best = adapter;
            bestMemory = memory;
        }

        var flags = DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport;
        FeatureLevel[] levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        // D3D11 requires DriverType.Unknown when an explicit adapter is passed; Hardware lets it
        // choose the default adapter when none qualified.
        Result result = D3D11.D3D11CreateDevice(
            best,
            best is null ? DriverType.Hardware : DriverType.Unknown,
            flags,
            levels,
            out ID3D11Device created);
        best?.Dispose();
        result.CheckError();

        return created;
    }

    private void Resize()
    {
        if (panel is null)
        {
            return;
        }

        float scaleX = panel.CompositionScaleX;
        float scaleY = panel.CompositionScaleY;
        // Layout size times composition scale gives physical pixels, rounded up and kept at least
        // 16. An 800.5-wide panel at scale 1.5 needs 1200.75, so 1201 pixels.
        int width = Math.Max(16, (int)Math.Ceiling(panel.ActualWidth * scaleX));
        int height = Math.Max(16, (int)Math.Ceiling(panel.ActualHeight * scaleY));

        lock (sizeGate)
        {
            wanted = (width, height, scaleX, scaleY);
        }

        wake.Set();
    }

    /// <summary>
    /// Called from native code with a GCHandle to this renderer as userdata; it only signals wake,
    /// leaving all rendering to the render thread.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnUpdate(nint userdata)
    {
        if (GCHandle.FromIntPtr(userdata).Target is VideoRenderer renderer)
        {
            renderer.wake.Set();
        }
    }

    private unsafe void RenderLoop()
    {
        var renderParams = stackalloc LibMpv.RenderParam[2];
        var texturePointer = stackalloc nint[1];

        while (true)
        {
            wake.WaitOne();
            if (stopping)
            {
                return;
            }

            var updated = 0;

            (int Width, int Height, float ScaleX, float ScaleY) size;
            lock (sizeGate)
            {
                size = wanted;
            }

            if (size != current)
            {
                try
                {
                    // A change in scale alone only needs a new transform, so the buffers are
                    // resized only when the pixel size differs.
                    if (size.Width != current.Width || size.Height != current.Height)
                    {
                        swapChain.ResizeBuffers(2, (uint)size.Width, (uint)size.Height, BufferFormat, 0).CheckError();
                    }

                    // The visual transform is the supported way to map
                    // buffer pixels onto layout pixels once scaled content is in play.
                    using var swapChain2 = swapChain.QueryInterfaceOrNull<IDXGISwapChain2>();
                    if (swapChain2 is not null)
                    {
                        // Buffer pixels map onto layout space with an INVERSE transform: buffer = physical = layout x scale.
                        swapChain2.MatrixTransform = new Matrix3x2(1f / size.ScaleX, 0, 0, 1f / size.ScaleY, 0, 0);
                    }

                    current = size;
                    // Forces a render below even with no new mpv frame, since resized buffers hold
                    // no valid picture.
                    updated = 2;
                }
                catch (Exception)
                {
                    // Keep the render thread alive; current stays unchanged, so the resize is retried on the next wake.
                }
            }

            if ((LibMpv.RenderContextUpdate(context) & LibMpv.RenderUpdateFrame) == 0 && updated == 0)
            {
                continue;
            }

            // The using releases the back buffer at the end of the pass; ResizeBuffers fails while
            // any reference to it is still held.
            using var texture = swapChain.GetBuffer<ID3D11Texture2D>(0);

            *texturePointer = texture.NativePointer;
            // The D3D11 FBO parameter takes a pointer to a slot that holds the texture pointer,
            // and the second entry ends the list.
            renderParams[0] = new LibMpv.RenderParam { Type = LibMpv.RenderParamD3D11Fbo, Data = (nint)texturePointer };
            renderParams[1] = new LibMpv.RenderParam { Type = LibMpv.RenderParamInvalid, Data = nint.Zero };

            LibMpv.RenderContextRender(context, renderParams);

            // Sync interval 1 waits for vertical blank, and reporting the swap afterwards lets mpv
            // time its frames to the display.
            swapChain.Present(1, 0);
            LibMpv.RenderContextReportSwap(context);
        }
    }

    public void Dispose()
    {
        if (stopping)
        {
            return;
        }

        // Stop is signalled first and the thread joined, so the render context is no longer in use
        // when it is freed.
        stopping = true;
        wake.Set();

        thread.Join();
        LibMpv.RenderContextFree(context);
        self.Free();
        swapChain.Dispose();
        device.Dispose();
        wake.Dispose();
    }

    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Resize();
    }

    private void OnCompositionScaleChanged(SwapChainPanel sender, object args)
    {
        Resize();
    }
}

/*
 * Creates a Direct2D factory and a render target bound to a window, pulls the target's methods out
 * of its vtable as delegates, and offers the few calls needed to draw. The target can fill black,
 * draw a bitmap, and composite drawing through an opacity layer. A frame is Begin, then draws,
 * then End, which returns its HRESULT rather than throwing. CreateBitmap returns a raw COM pointer
 * that this class neither keeps nor releases. Dispose releases the layer, brush, target and
 * factory.
 */
using System;
using System.Runtime.InteropServices;

namespace NorreTix
{
    // Drives ID2D1HwndRenderTarget straight off its vtable. Every interface pointer starts with its
    // IUnknown methods, so the indices below count those too, from zero.
    internal sealed class Surface : IDisposable
    {
        public const int MaxBitmap = 16384;

        /// <summary>
        /// COM pointers owned here, each zero until created and zeroed again by Release.
        /// </summary>
        private IntPtr factory, target, black, layer;
        private DrawBitmapFn drawBitmap;
        private FillRectFn fillRect;
        private PushLayerFn pushLayer;
        private VoidFn popLayer, beginDraw;
        private EndDrawFn endDraw;
        private CreateBitmapFn createBitmap;
        private WindowStateFn windowState;
        public readonly int Width, Height;
        // Set to simulate a machine without Direct2D.
        internal static bool TestUnavailable;

        [DllImport("d2d1.dll", EntryPoint = "D2D1CreateFactory")]
        private static extern int D2D1CreateFactory(uint type, ref Guid iid, IntPtr options, out IntPtr factory);

        /// <summary>
        /// Reads the vtable pointer from the object's first word, then the entry at the index; on
        /// 64-bit, index 14 is read at offset 112.
        /// </summary>
        private static T Slot<T>(IntPtr obj, int index) where T : class
        {
            IntPtr vtbl = Marshal.ReadIntPtr(obj);
            IntPtr fn = Marshal.ReadIntPtr(vtbl, index * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer(fn, typeof(T)) as T;
        }

        /// <summary>
        /// A negative HRESULT means failure; zero and positive codes pass.
        /// </summary>
        private static void Check(string what, int hr) { if (hr < 0) { throw new Direct2DException(what, hr); } }

        public Surface(IntPtr hwnd, int w, int h)
        {
            Width = w; Height = h;
            // Throws before any native call, so the no-Direct2D path can be exercised.
            if (TestUnavailable) { throw new Direct2DException("test", -1); }
            try
            {
                Guid IID = new Guid("06152247-6f50-465a-9245-118bfd3b6007");
                // A single-threaded factory does no locking, so everything made from it belongs to
                // one thread.
                Check("D2D1CreateFactory", D2D1CreateFactory(0 /*single-threaded*/, ref IID, IntPtr.Zero, out factory));
                TargetProps tp = new TargetProps();
                tp.Format.Dxgi = 87; // B8G8R8A8_UNORM
                tp.Format.Alpha = 3; // IGNORE
                // 96 DPI makes one device-independent unit one pixel, so every rectangle here is
                // in pixels.
                tp.DpiX = tp.DpiY = 96f;
                HwndProps hp = new HwndProps();
                hp.Hwnd = hwnd;
                hp.Size.W = (uint)w; hp.Size.H = (uint)h;
                hp.Present = 0; // NONE
                Check("CreateHwndRenderTarget", Slot<CreateHwndTargetFn>(factory, 14)(factory, ref tp, ref hp, out target));
                // Slots are fetched once, and the delegates are tied to this target.
                createBitmap = Slot<CreateBitmapFn>(target, 4);
                fillRect = Slot<FillRectFn>(target, 17);
                drawBitmap = Slot<DrawBitmapFn>(target, 26);
                pushLayer = Slot<PushLayerFn>(target, 40);
                popLayer = Slot<VoidFn>(target, 41);
                beginDraw = Slot<VoidFn>(target, 48);
                endDraw = Slot<EndDrawFn>(target, 49);
                windowState = Slot<WindowStateFn>(target, 57);
                // R, G and B default to zero, so alpha 1 gives opaque black.
                ColorF c = new ColorF(); c.A = 1f;
                Check("CreateSolidColorBrush", Slot<CreateBrushFn>(target, 8)(target, ref c, IntPtr.Zero, out black));
                Check("CreateLayer", Slot<CreateLayerFn>(target, 13)(target, IntPtr.Zero, out layer));
                // Aliased mode draws hard edges, with no antialiased seams where fills meet.
                Slot<SetAaFn>(target, 32)(target, 1 /* ALIASED */);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Pixels are 4 bytes each, BGRA and premultiplied, with a row pitch of w*4; a width of
        /// 1920 gives 7680.
        /// </summary>
        public IntPtr CreateBitmap(byte[] pixels, int w, int h)
        {
            SizeU sz = new SizeU(); sz.W = (uint)w; sz.H = (uint)h;
            BitmapProps props = new BitmapProps();
            props.Format.Dxgi = 87;
            props.Format.Alpha = 1; // PREMULTIPLIED
            props.DpiX = props.DpiY = 96f;
            IntPtr bmp;
            // The array is pinned only for the call, so it cannot move while native code reads it.
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try { Check("CreateBitmap", createBitmap(target, sz, pin.AddrOfPinnedObject(), (uint)(w * 4), ref props, out bmp)); }
            finally { pin.Free(); }
            return bmp;
        }

        /// <summary>
        /// Zeroing the pointer makes a second Release do nothing.
        /// </summary>
        public static void Release(ref IntPtr p) { if (p != IntPtr.Zero) { Marshal.Release(p); p = IntPtr.Zero; } }

        public void Begin() { beginDraw(target); }

        public int End() { return endDraw(target, IntPtr.Zero, IntPtr.Zero); }

        /// <summary>
        /// Bit 0x1 of the window state is set while the window is occluded.
        /// </summary>
        public bool Occluded { get { return (windowState(target) & 0x1u) != 0; } }

        public void FillBlack() { RectF4 r = new RectF4(0, 0, Width, Height); fillRect(target, ref r, black); }

        /// <summary>
        /// Linear filtering at full opacity; src is in bitmap pixels and dest in target pixels.
        /// </summary>
        public void Draw(IntPtr bmp, RectF4 dest, RectF4 src) { drawBitmap(target, bmp, ref dest, 1f, 1 /*LINEAR*/, ref src); }

        /// <summary>
        /// Everything drawn until PopLayer is composited at this opacity, so 0.5 gives half
        /// strength. M11 and M22 set to 1 with the rest zero make an identity transform.
        /// </summary>
        public void PushLayer(float opacity)
        {
            LayerParams p = new LayerParams();
            p.Bounds = new RectF4(0, 0, Width, Height);
            p.MaskAntialias = 1; // ALIASED
            p.M11 = p.M22 = 1f;
            p.Opacity = opacity; p.Mask = IntPtr.Zero; p.OpacityBrush = IntPtr.Zero;
            pushLayer(target, ref p, layer);
        }

        public void PopLayer() { popLayer(target); }

        public void Dispose()
        {
            // The layer and brush go before the target, and the target before the factory that
            // made it.
            Release(ref layer); Release(ref black); Release(ref target); Release(ref factory);
        }

        /// <summary>
        /// These mirror the native layouts in declaration order; reordering fields breaks the
        /// calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct PixelFormat { public uint Dxgi, Alpha; }
        [StructLayout(LayoutKind.Sequential)] private struct BitmapProps { public PixelFormat Format; public float DpiX, DpiY; }
        [StructLayout(LayoutKind.Sequential)] private struct ColorF { public float R, G, B, A; }
        [StructLayout(LayoutKind.Sequential)] private struct HwndProps { public IntPtr Hwnd; public SizeU Size; public uint Present; }
        [StructLayout(LayoutKind.Sequential)] private struct SizeU { public uint W, H; }
        [StructLayout(LayoutKind.Sequential)] private struct TargetProps { public uint Type; public PixelFormat Format; public float DpiX, DpiY; public uint Usage, MinLevel; }
        [StructLayout(LayoutKind.Sequential)] private struct LayerParams { public RectF4 Bounds; public IntPtr Mask; public uint MaskAntialias; public float M11, M12, M21, M22, Dx, Dy; public float Opacity; public IntPtr OpacityBrush; public uint Options; }
        /// <summary>
        /// Each delegate takes the interface pointer itself as its first argument; those returning
        /// void report errors later at End.
        /// </summary>
        private delegate int CreateBitmapFn(IntPtr self, SizeU size, IntPtr data, uint pitch, ref BitmapProps props, out IntPtr bmp);
        private delegate int CreateBrushFn(IntPtr self, ref ColorF c, IntPtr props, out IntPtr brush);
        private delegate int CreateHwndTargetFn(IntPtr self, ref TargetProps tp, ref HwndProps hp, out IntPtr target);
        private delegate int CreateLayerFn(IntPtr self, IntPtr size, out IntPtr layer);
        private delegate void DrawBitmapFn(IntPtr self, IntPtr bmp, ref RectF4 dest, float opacity, uint mode, ref RectF4 src);
        private delegate int EndDrawFn(IntPtr self, IntPtr tag1, IntPtr tag2);
        private delegate void FillRectFn(IntPtr self, ref RectF4 r, IntPtr brush);
        private delegate void PushLayerFn(IntPtr self, ref LayerParams p, IntPtr layer);
        private delegate void SetAaFn(IntPtr self, uint mode);
        private delegate void VoidFn(IntPtr self);
        private delegate uint WindowStateFn(IntPtr self);
    }
}

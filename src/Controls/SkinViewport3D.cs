using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Launcher.App.Controls;

/// <summary>
/// Real 3D viewer for a Minecraft skin. It builds the standard head, body, arm and leg boxes with a
/// nearest-neighbour upscaled texture, supports default or slim arms, and draws the overlay layers
/// (hat / jacket / sleeves / pants) slightly inflated. An optional cape hangs from the back.
/// Drag to turn the model, scroll to zoom, and it idle-spins when left alone.
/// </summary>
public sealed class SkinViewport3D : Grid
{
    public static readonly DependencyProperty SkinSourceProperty =
        DependencyProperty.Register(nameof(SkinSource), typeof(BitmapSource), typeof(SkinViewport3D),
            new PropertyMetadata(null, (d, _) => ((SkinViewport3D)d).RebuildModel()));

    public static readonly DependencyProperty CapeSourceProperty =
        DependencyProperty.Register(nameof(CapeSource), typeof(BitmapSource), typeof(SkinViewport3D),
            new PropertyMetadata(null, (d, _) => ((SkinViewport3D)d).RebuildModel()));

    public static readonly DependencyProperty IsSlimProperty =
        DependencyProperty.Register(nameof(IsSlim), typeof(bool), typeof(SkinViewport3D),
            new PropertyMetadata(false, (d, _) => ((SkinViewport3D)d).RebuildModel()));

    public static readonly DependencyProperty AutoRotateProperty =
        DependencyProperty.Register(nameof(AutoRotate), typeof(bool), typeof(SkinViewport3D),
            new PropertyMetadata(true));

    public BitmapSource? SkinSource
    {
        get => (BitmapSource?)GetValue(SkinSourceProperty);
        set => SetValue(SkinSourceProperty, value);
    }

    public BitmapSource? CapeSource
    {
        get => (BitmapSource?)GetValue(CapeSourceProperty);
        set => SetValue(CapeSourceProperty, value);
    }

    public bool IsSlim
    {
        get => (bool)GetValue(IsSlimProperty);
        set => SetValue(IsSlimProperty, value);
    }

    public bool AutoRotate
    {
        get => (bool)GetValue(AutoRotateProperty);
        set => SetValue(AutoRotateProperty, value);
    }

    private static readonly Point3D ZoomTarget = new(0, 17, 0);
    private static readonly Vector3D ZoomDirection = new(0, 4, 62);

    private readonly Viewport3D _viewport = new();
    private readonly Model3DGroup _modelGroup = new();
    /// <summary>
    /// With the front faces on +Z and the camera on +Z, yaw 0 shows the front and 180 the back.
    /// FlipFrontBack switches between these two values.
    /// </summary>
    private readonly AxisAngleRotation3D _yaw = new(new Vector3D(0, 1, 0), 20);
    private readonly AxisAngleRotation3D _pitch = new(new Vector3D(1, 0, 0), -8);
    private readonly DispatcherTimer _idleSpin;
    private System.Windows.Point _dragStart;
    private double _dragStartYaw, _dragStartPitch;
    private bool _dragging;
    private DateTime _lastInteraction = DateTime.MinValue;
    private double _zoom = 1.0;

    public SkinViewport3D()
    {
        Background = Brushes.Transparent;
        ClipToBounds = true;

        _viewport.Camera = new PerspectiveCamera
        {
            Position = new Point3D(0, 21, 62),
            LookDirection = new Vector3D(0, -4, -62),
            UpDirection = new Vector3D(0, 1, 0),
            FieldOfView = 32
        };

        // Rotation pivot on the character's vertical axis, so the model spins about itself.
        var transforms = new Transform3DGroup();
        // Order matters. Yaw is applied first about the model's own vertical axis, then pitch
        // about a fixed world X axis, so dragging up or down always tilts toward or away from the
        // camera whatever the yaw.
        transforms.Children.Add(new RotateTransform3D(_yaw, new Point3D(0, 16, 0)));
        transforms.Children.Add(new RotateTransform3D(_pitch, new Point3D(0, 16, 0)));
        _modelGroup.Transform = transforms;

        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(180, 180, 180)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(110, 110, 110), new Vector3D(-0.4, -0.8, -1)));
        lights.Children.Add(_modelGroup);
        _viewport.Children.Add(new ModelVisual3D { Content = lights });

        Children.Add(_viewport);

        _idleSpin = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _idleSpin.Tick += (_, _) =>
        {
            // Spin resumes only 2.5 s after the last drag, zoom or flip. _lastInteraction starts
            // at DateTime.MinValue, so a freshly loaded viewer spins straight away.
            if (!AutoRotate || _dragging || (DateTime.UtcNow - _lastInteraction).TotalSeconds < 2.5) return;
            // 0.28° per 33 ms tick is about 8.5°/s, or roughly 42 s per full turn.
            _yaw.Angle = (_yaw.Angle + 0.28) % 360;
        };
        // The timer only runs while the control is in the visual tree and stops again on Unloaded.
        Loaded += (_, _) => _idleSpin.Start();
        Unloaded += (_, _) => _idleSpin.Stop();

        MouseLeftButtonDown += OnDragStart;
        MouseMove += OnDragMove;
        MouseLeftButtonUp += OnDragEnd;
        MouseWheel += OnZoom;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Snap to the other face of the character — yaw flips between front (0°) and back (180°);
    /// pitch levels back out. Resets the idle-spin debounce so the model stays put for a beat
    /// instead of spinning off immediately after the flip.
    /// </summary>
    public void FlipFrontBack()
    {
        // The C# remainder keeps the sign of a negative angle, so the extra +360 and second % are
        // needed. For example, -30 becomes 330 and counts as facing front.
        double normalized = ((_yaw.Angle % 360) + 360) % 360;
        bool facingFront = normalized < 90 || normalized >= 270;
        _yaw.Angle = facingFront ? 180 : 0;
        _pitch.Angle = -8;
        _lastInteraction = DateTime.UtcNow;
    }

    private void OnZoom(object sender, MouseWheelEventArgs e)
    {
        // 0.9 and 1.1111 are near-inverses, so one notch in then one out lands back at about the
        // same distance. The clamp keeps the camera between 0.55× and 1.7× of ZoomDirection's
        // length (about 62), i.e. roughly 34 to 106 units from ZoomTarget.
        _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 0.9 : 1.1111), 0.55, 1.7);
        if (_viewport.Camera is PerspectiveCamera cam)
        {
            // At _zoom = 1 this gives (0,21,62) looking along (0,-4,-62), the same camera set in
            // the constructor, so the first scroll does not jump.
            cam.Position = ZoomTarget + ZoomDirection * _zoom;
            cam.LookDirection = ZoomTarget - cam.Position;
        }
        _lastInteraction = DateTime.UtcNow;
        e.Handled = true;
    }

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        _dragStart = e.GetPosition(this);
        _dragStartYaw = _yaw.Angle;
        _dragStartPitch = _pitch.Angle;
        // Capturing keeps MouseMove and MouseLeftButtonUp arriving when the pointer leaves the
        // control mid-drag. Without it _dragging could stay stuck true.
        CaptureMouse();
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var pos = e.GetPosition(this);
        // Yaw is 0.6° per pixel of horizontal drag. The remainder can be negative after dragging
        // left, so readers of _yaw.Angle must normalise it as FlipFrontBack does.
        _yaw.Angle = (_dragStartYaw + (pos.X - _dragStart.X) * 0.6) % 360;
        // Pitch is 0.3° per pixel and is held to ±35° so the model can't be turned upside down.
        // Yaw is not clamped.
        _pitch.Angle = Math.Clamp(_dragStartPitch + (pos.Y - _dragStart.Y) * 0.3, -35, 35);
        _lastInteraction = DateTime.UtcNow;
    }

    private void OnDragEnd(object sender, MouseButtonEventArgs e)
    {
        _dragging = false;
        _lastInteraction = DateTime.UtcNow;
        ReleaseMouseCapture();
    }

    private void RebuildModel()
    {
        // Children are cleared before the null check, so clearing SkinSource empties the viewer. A
        // cape is only drawn while a skin is set.
        _modelGroup.Children.Clear();
        var texture = SkinSource;
        if (texture is null) return;

        // Any texture shorter than 64 px takes the 64x32 layout. This skips the jacket, sleeve and
        // pants overlays and mirrors the left limbs.
        bool legacy = texture.PixelHeight < 64; // 64x32 skins: only the hat overlay, mirrored left limbs
        bool slim = IsSlim;

        double texW = texture.PixelWidth, texH = texture.PixelHeight;

        // Stamps a box inflated by inflate on every axis, with UVs taken from the un-inflated size.
        void AddPart(MeshGeometry3D target, Point3D center, Vector3D size, int u, int v, bool mirror, double inflate = 0)
            => AddBox(target, center, new Vector3D(size.X + inflate, size.Y + inflate, size.Z + inflate), u, v,
                      (int)size.X, (int)size.Y, (int)size.Z, texW, texH, mirror);

        // Two meshes sharing one material: the base layer, then the overlay layer.
        var mesh = new MeshGeometry3D();
        var lay2 = new MeshGeometry3D();

        AddPart(mesh, new Point3D(0, 28, 0), new Vector3D(8, 8, 8), 0, 0, false, 0);   // head
        // The hat overlay is added for every skin, legacy ones included, and is inflated by 1
        // rather than 0.5 like the other overlays.
        AddPart(lay2, new Point3D(0, 28, 0), new Vector3D(8, 8, 8), 32, 0, false, 1.0);
        AddPart(mesh, new Point3D(0, 18, 0), new Vector3D(8, 12, 4), 16, 16, false, 0); // torso
        if (!legacy) AddPart(lay2, new Point3D(0, 18, 0), new Vector3D(8, 12, 4), 16, 32, false, 0.5);

        // armW also sets the UV face widths through AddPart, so slim arms read the narrower
        // 3-pixel texture regions as well as getting thinner geometry.
        int armW = slim ? 3 : 4;
        // This puts the arm's inner edge at x = ±4, flush with the 8-wide torso. Default arms
        // centre at 4 + 2 = 6, slim at 4 + 1.5 = 5.5.
        double armX = 4 + armW / 2.0;

        AddPart(mesh, new Point3D(-armX, 18, 0), new Vector3D(armW, 12, 4), 40, 16, false, 0); // right arm
        if (!legacy) AddPart(lay2, new Point3D(-armX, 18, 0), new Vector3D(armW, 12, 4), 40, 32, false, 0.5);

        // Left arm: 64x32 skins mirror the right arm; 64x64 skins have their own left-arm region.
        if (legacy)
            AddPart(mesh, new Point3D(armX, 18, 0), new Vector3D(armW, 12, 4), 40, 16, true, 0);
        else
        {
            AddPart(mesh, new Point3D(armX, 18, 0), new Vector3D(armW, 12, 4), 32, 48, false, 0);
            AddPart(lay2, new Point3D(armX, 18, 0), new Vector3D(armW, 12, 4), 48, 48, false, 0.5);
        }

        // Right leg is standard; the left leg mirrors it on 64x32 skins and has its own region otherwise.
        AddPart(mesh, new Point3D(-2, 6, 0), new Vector3D(4, 12, 4), 0, 16, false, 0);
        if (!legacy) AddPart(lay2, new Point3D(-2, 6, 0), new Vector3D(4, 12, 4), 0, 32, false, 0.5);

        if (legacy)
            AddPart(mesh, new Point3D(2, 6, 0), new Vector3D(4, 12, 4), 0, 16, true, 0);
        else
        {
            AddPart(mesh, new Point3D(2, 6, 0), new Vector3D(4, 12, 4), 16, 48, false, 0);
            AddPart(lay2, new Point3D(2, 6, 0), new Vector3D(4, 12, 4), 0, 48, false, 0.5);
        }

        // Pin the texture coordinate range to the full unit square so the brush maps to the
        // whole image rather than to the bounding box of the UVs actually used.
        AnchorUvBounds(mesh);
        AnchorUvBounds(lay2);

        var skinMaterial = MakeMaterial(texture);
        _modelGroup.Children.Add(new GeometryModel3D(mesh, skinMaterial));
        _modelGroup.Children.Add(new GeometryModel3D(lay2, skinMaterial));

        // Cape: a 10x16x1 box behind the torso, tilted 10° about its top edge so it hangs
        // away from the back.
        if (CapeSource is { } cape)
        {
            var capeMesh = new MeshGeometry3D();
            // The box spans z -3.35 to -2.35, just behind the torso's back face at z = -2. The
            // pivot at y = 24 is the cape's top edge (16 + 16/2).
            AddBox(capeMesh, new Point3D(0, 16, -2.85), new Vector3D(10, 16, 1), 0, 0, 10, 16, 1,
                cape.PixelWidth, cape.PixelHeight, false, capeLayout: true);
            AnchorUvBounds(capeMesh);

            var capeGeomModel = new GeometryModel3D(capeMesh, MakeMaterial(cape));
            capeGeomModel.Transform = new RotateTransform3D(
                new AxisAngleRotation3D(new Vector3D(1, 0, 0), 10),
                new Point3D(0, 24, -2.30));
            _modelGroup.Children.Add(capeGeomModel);
        }
    }

    private static Material MakeMaterial(BitmapSource texture)
    {
        var pixelBrush = new ImageBrush(UpscaleNearest(texture))
        {
            Stretch = Stretch.Fill
        };
        // Freezing lets WPF share the brush and material without change tracking. The same
        // material is reused by both skin meshes.
        if (pixelBrush.CanFreeze) pixelBrush.Freeze();
        var mat = new DiffuseMaterial(pixelBrush);
        if (mat.CanFreeze) mat.Freeze();
        return mat;
    }

    /// <summary>
    /// A low-resolution texture gets smoothed when magnified on the model. An integer-scale
    /// nearest-neighbour upscale keeps the pixels crisp: the scale is picked so the longer side
    /// lands near 512px.
    /// </summary>
    public static BitmapSource UpscaleNearest(BitmapSource src)
    {
        // A 64x64 skin gives scale 8 (512 px). A 64x32 cape gives 8 (512x256). Anything already
        // 512 px or larger divides to 0, is lifted to 1 and is returned unchanged.
        int scale = Math.Max(1, 512 / Math.Max(src.PixelWidth, src.PixelHeight));
        if (scale == 1) return src;

        int w = src.PixelWidth, h = src.PixelHeight;
        var bgra = src.Format == PixelFormats.Bgra32
            ? src
            : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        // Bgra32 is 4 bytes per pixel, so a tightly packed row is exactly w * 4 bytes.
        int srcStride = w * 4;
        byte[] srcBuf = new byte[srcStride * h];
        bgra.CopyPixels(srcBuf, srcStride, 0);

        int dw = w * scale, dh = h * scale;
        int dstStride = dw * 4;
        byte[] dst = new byte[dstStride * dh];

        for (int dy = 0; dy < dh; dy++)
        {
            // Integer division maps each block of scale×scale output pixels to one source pixel,
            // which is what keeps the edges hard.
            int sy = dy / scale;
            int srcRow = sy * srcStride;
            int dstRow = dy * dstStride;
            for (int dx = 0; dx < dw; dx++)
            {
                int sx = dx / scale;
                int si = srcRow + sx * 4;
                int di = dstRow + dx * 4;
                dst[di] = srcBuf[si];
                dst[di + 1] = srcBuf[si + 1];
                dst[di + 2] = srcBuf[si + 2];
                dst[di + 3] = srcBuf[si + 3];
            }
        }

        // Fixed 96 DPI makes the bitmap's device-independent size match its pixel size.
        var result = BitmapSource.Create(dw, dh, 96, 96, PixelFormats.Bgra32, null, dst, dstStride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// WPF maps an image brush onto the bounding box of the texture coordinates a mesh uses.
    /// A zero-area triangle with UVs at (0,0), (1,1) and (0,1) stretches that box to the full
    /// unit range without changing what actually renders.
    /// </summary>
    internal static void AnchorUvBounds(MeshGeometry3D mesh)
    {
        int baseVert = mesh.Positions.Count;
        // All three points are the same, so the triangle has zero area and never rasterises. Only
        // its UVs count toward the brush bounds.
        var tip = new Point3D(0, 16, 0);
        mesh.Positions.Add(tip);
        mesh.Positions.Add(tip);
        mesh.Positions.Add(tip);
        mesh.TextureCoordinates.Add(new System.Windows.Point(0, 0));
        mesh.TextureCoordinates.Add(new System.Windows.Point(1, 1));
        mesh.TextureCoordinates.Add(new System.Windows.Point(0, 1));
        mesh.TriangleIndices.Add(baseVert);
        mesh.TriangleIndices.Add(baseVert + 1);
        mesh.TriangleIndices.Add(baseVert + 2);
    }

    /// <summary>
    /// Adds a six-face box using the standard skin UV layout at (u, v) with face sizes w/h/d.
    /// With capeLayout the fixed 64x32 cape regions are used instead.
    /// </summary>
    internal static void AddBox(MeshGeometry3D mesh, Point3D c, Vector3D s, int u, int v, int w, int h, int d,
                                double texW, double texH, bool mirror, bool capeLayout = false)
    {
        Rect Px(double x1, double y1, double x2, double y2)
        {
            // A small inset on each side stops adjacent regions sharing an atlas boundary
            // from sampling each other's pixels at magnified scale (classic face seam).
            double ix = Math.Min(0.35, (x2 - x1) / 8.0), iy = Math.Min(0.35, (y2 - y1) / 8.0);
            return new Rect((x1 + ix) / texW, (y1 + iy) / texH, (x2 - x1 - 2 * ix) / texW, (y2 - y1 - 2 * iy) / texH);
        }

        double x0 = c.X - s.X / 2, x1 = c.X + s.X / 2;
        double y0 = c.Y - s.Y / 2, y1 = c.Y + s.Y / 2;
        double z0 = c.Z - s.Z / 2, z1 = c.Z + s.Z / 2;

        var top = Px(u + d, v, u + d + w, v + d);              // +Y top
        var bottom = Px(u + d + w, v, u + d + 2 * w, v + d);   // -Y bottom
        var right = Px(u, v + d, u + d, v + d + h);            // -X side
        var front = Px(u + d, v + d, u + d + w, v + d + h);    // +Z front
        var left = Px(u + d + w, v + d, u + d + w + d, v + d + h); // +X side
        var back = Px(u + 2 * d + w, v + d, u + 2 * d + w + w, v + d + h); // -Z back

        if (capeLayout)
        {
            // Fixed cape regions in 64x32 units, scaled to the actual image size.
            double capeTexW = texW >= 64 ? texW / 64.0 : 1;
            double capeTexH = texW >= 64 ? texH / 32.0 : 1;
            top    = Px(1 * capeTexW, 0, 11 * capeTexW, 1 * capeTexH);
            bottom = Px(11 * capeTexW, 0, 21 * capeTexW, 1 * capeTexH);
            right  = Px(0, 1 * capeTexH, 1 * capeTexW, 17 * capeTexH);
            front  = Px(12 * capeTexW, 1 * capeTexH, 22 * capeTexW, 17 * capeTexH);
            left   = Px(11 * capeTexW, 1 * capeTexH, 12 * capeTexW, 17 * capeTexH);
            back   = Px(1 * capeTexW, 1 * capeTexH, 11 * capeTexW, 17 * capeTexH);
        }

        // Front:  corners (x0, z1), (x1, z1); uv runs uv.Left=face-left, uv.Right=face-right.
        AddFace(mesh, new Point3D(x0, y0, z1), new Vector3D(s.X, 0, 0), new Vector3D(0, s.Y, 0),
                front, mirror);
        AddFace(mesh, new Point3D(x1, y0, z0), new Vector3D(-s.X, 0, 0), new Vector3D(0, s.Y, 0),
                back, mirror);
        // A mirrored limb is a horizontal reflection, so its -X and +X faces swap texture regions
        // as well as flipping U.
        AddFace(mesh, new Point3D(x0, y0, z0), new Vector3D(0, 0, s.Z), new Vector3D(0, s.Y, 0),
                mirror ? left : right, mirror);
        AddFace(mesh, new Point3D(x1, y0, z1), new Vector3D(0, 0, -s.Z), new Vector3D(0, s.Y, 0),
                mirror ? right : left, mirror);
        AddFace(mesh, new Point3D(x0, y1, z1), new Vector3D(s.X, 0, 0), new Vector3D(0, 0, -s.Z), top, mirror);
        // The bottom face is built from the back edge toward the front, so V is flipped to keep
        // its texture the same way round as the top.
        AddFace(mesh, new Point3D(x0, y0, z0), new Vector3D(s.X, 0, 0), new Vector3D(0, 0, s.Z), bottom, mirror, flipV: true);
    }

    private static void AddFace(MeshGeometry3D mesh, Point3D bl, Vector3D right, Vector3D up, Rect uv,
                                bool mirrorU, bool flipV = false)
    {
        int baseIdx = mesh.Positions.Count;
        mesh.Positions.Add(bl);
        mesh.Positions.Add(bl + right);
        mesh.Positions.Add(bl + right + up);
        mesh.Positions.Add(bl + up);

        // Mirroring swaps the left and right U edges, reflecting the face's texture horizontally.
        double l = mirrorU ? uv.Right : uv.Left, r = mirrorU ? uv.Left : uv.Right;
        double b = flipV ? uv.Top : uv.Bottom, t = flipV ? uv.Bottom : uv.Top;
        mesh.TextureCoordinates.Add(new System.Windows.Point(l, b));
        mesh.TextureCoordinates.Add(new System.Windows.Point(r, b));
        mesh.TextureCoordinates.Add(new System.Windows.Point(r, t));
        mesh.TextureCoordinates.Add(new System.Windows.Point(l, t));

        // Both triangles wind counter-clockwise as seen along right × up. For the front face that
        // is +X × +Y = +Z, which points outward, so the face stays visible from outside.
        mesh.TriangleIndices.Add(baseIdx);
        mesh.TriangleIndices.Add(baseIdx + 1);
        mesh.TriangleIndices.Add(baseIdx + 2);
        mesh.TriangleIndices.Add(baseIdx);
        mesh.TriangleIndices.Add(baseIdx + 2);
        mesh.TriangleIndices.Add(baseIdx + 3);
    }
}

// Stand-in for OpenSlideSharp's OpenSlideImage, ImageDimension, AssociatedImage and OpenSlideException:
// a managed wrapper of one OpenSlide handle (levels, properties, associated images, BGRA regions).
using System.Runtime.InteropServices;
using OpenSlideSharp.Interop;

namespace OpenSlideSharp
{
    public class OpenSlideException : Exception
    {
        internal OpenSlideException(string message) : base(message) { }
    }

    public readonly struct ImageDimension
    {
        public ImageDimension(long width, long height)
        {
            Width = width;
            Height = height;
        }

        public long Width { get; }
        public long Height { get; }

        public override string ToString() => $"{Width}x{Height}";
    }

    /// <summary>An associated image (label, macro, thumbnail...): BGRA pixels, 4 bytes per pixel.</summary>
    public class AssociatedImage
    {
        internal AssociatedImage(ImageDimension dimensions, byte[] data)
        {
            Dimensions = dimensions;
            Data = data;
        }

        public ImageDimension Dimensions { get; }
        public byte[] Data { get; }
    }

    public unsafe class OpenSlideImage : IDisposable
    {
        private IntPtr _handle;

        private OpenSlideImage(IntPtr handle)
        {
            _handle = handle;
        }

        /// <summary>Directory to look in first for the native OpenSlide library.</summary>
        public static void Initialize(string path)
        {
            NativeMethods.SearchDirectory = path;
        }

        public static OpenSlideImage Open(string filename)
        {
            var handle = NativeMethods.Open(filename);
            if (handle == IntPtr.Zero)
                throw new OpenSlideException($"Not a file that OpenSlide can recognize: {filename}");
            var image = new OpenSlideImage(handle);
            image.CheckError();
            return image;
        }

        public int LevelCount
        {
            get
            {
                var count = NativeMethods.openslide_get_level_count(Live);
                CheckError();
                return count;
            }
        }

        public ImageDimension Dimensions => GetLevelDimension(0);

        public ImageDimension GetLevelDimension(int level)
        {
            NativeMethods.openslide_get_level_dimensions(Live, level, out var w, out var h);
            CheckError();
            return new ImageDimension(w, h);
        }

        public double GetLevelDownsample(int level)
        {
            var d = NativeMethods.openslide_get_level_downsample(Live, level);
            CheckError();
            return d;
        }

        public IReadOnlyDictionary<string, string> GetProperties()
        {
            var result = new Dictionary<string, string>();
            foreach (var name in NativeMethods.ReadStringArray(NativeMethods.openslide_get_property_names(Live)))
                result[name] = Marshal.PtrToStringUTF8(NativeMethods.openslide_get_property_value(_handle, name));
            return result;
        }

        public bool TryGetProperty(string name, out string value)
        {
            var p = NativeMethods.openslide_get_property_value(Live, name);
            value = p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
            return value != null;
        }

        public IReadOnlyCollection<string> GetAssociatedImageNames() =>
            NativeMethods.ReadStringArray(NativeMethods.openslide_get_associated_image_names(Live));

        public bool TryGetAssociatedImage(string name, out AssociatedImage image)
        {
            image = null;
            NativeMethods.openslide_get_associated_image_dimensions(Live, name, out var w, out var h);
            if (w <= 0 || h <= 0) return false;
            var data = new byte[checked(w * h * 4)];
            fixed (byte* p = data)
                NativeMethods.openslide_read_associated_image(_handle, name, p);
            CheckError();
            image = new AssociatedImage(new ImageDimension(w, h), data);
            return true;
        }

        /// <summary>Reads a w×h region of a level; (x, y) are level-0 coordinates. BGRA bytes (premultiplied ARGB words, little-endian).</summary>
        public byte[] ReadRegion(int level, long x, long y, long width, long height)
        {
            var data = new byte[checked(width * height * 4)];
            fixed (byte* p = data)
                NativeMethods.openslide_read_region(Live, p, x, y, level, width, height);
            CheckError();
            return data;
        }

        private IntPtr Live => _handle != IntPtr.Zero ? _handle : throw new ObjectDisposedException(nameof(OpenSlideImage));

        private void CheckError()
        {
            var err = NativeMethods.openslide_get_error(_handle);
            if (err != IntPtr.Zero) throw new OpenSlideException(Marshal.PtrToStringUTF8(err));
        }

        public void Dispose()
        {
            if (_handle == IntPtr.Zero) return;
            NativeMethods.Close(_handle);
            _handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        ~OpenSlideImage()
        {
            if (_handle != IntPtr.Zero) NativeMethods.Close(_handle);
        }
    }
}

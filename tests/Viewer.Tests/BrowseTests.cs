using System.IO;
using d_Viewer;
using Xunit;

namespace Viewer.Tests
{
    public class BrowseTests
    {
        // A WS-DICOM folder (L0/L1/L2/label/thumbnail) is listed as one slide and its files lead to it;
        // a folder holding other files, or too few of them, stays a folder.
        [Fact]
        public void DicomFolderIsListedAsOneSlide()
        {
            var slide = Path.Combine(Path.GetTempPath(), "viewer-tests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(slide);
            foreach (var name in new[] { "a_L0.dcm", "a_L1.dcm", "a_L2.dcm", "label.dcm" })
                File.WriteAllBytes(Path.Combine(slide, name), new byte[10]);
            // Four files are not enough; adding the thumbnail below makes the folder a slide.
            Assert.False(DcmSliceItem.IsDcmSliceItem(slide));

            File.WriteAllBytes(Path.Combine(slide, "thumbnail.dcm"), new byte[10]);
            Assert.True(DcmSliceItem.IsDcmSliceItem(slide));
            // Any file in the folder leads back to the folder.
            Assert.Equal(slide, DcmSliceItem.GetWsDicomSliceFolderFromFile(Path.Combine(slide, "a_L1.dcm")));

            File.WriteAllText(Path.Combine(slide, "notes.txt"), "x");
            // A single foreign file turns it back into a plain folder, and its files no longer
            // lead to a slide.
            Assert.False(DcmSliceItem.IsDcmSliceItem(slide));
            Assert.Null(DcmSliceItem.GetWsDicomSliceFolderFromFile(Path.Combine(slide, "a_L1.dcm")));
            // Deletion is recursive and is only reached when every assert passes.
            Directory.Delete(slide, true);
        }
    }
}

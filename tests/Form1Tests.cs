/*
 * Builds a 12 by 8 picture with a red half and a blue half and opens it in the form. Through the
 * mouse handler it puts a left-button mark on the red half and a right-button mark on the blue
 * half, then runs Segment and reads the form's per-pixel marks. Segment returns null when it
 * succeeds and a non-null value when it refuses.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public unsafe class Form1Tests
{
    /// <summary>
    /// 12 by 8 pixels, red on the left half and blue on the right.
    /// </summary>
    static Bitmap TwoRegions()
    {
        Bitmap bitmap = new Bitmap(12, 8);
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 12; x++)
            {
                bitmap.SetPixel(x, y, x < 6 ? Color.FromArgb(200, 30, 30) : Color.FromArgb(30, 30, 200));
            }
        }
        return bitmap;
    }

    static string Marks(ImageSeg.Form1 form)
    {
        // The marks buffer is the pointer word at +12 of the form's image, with one byte per pixel
        // in packed rows, so pixel (x, y) is at index y * 12 + x.
        byte* marks = (byte*)(*(int*)((byte*)form.image + 12));
        string text = "";
        for (int p = 0; p < 12 * 8; p++)
        {
            text += marks[p];
        }
        return text;
    }

    [Fact]
    public void SegmentCutsTheMarkedObjectOut()
    {
        Module1.StartRuntime();
        try
        {
            using (ImageSeg.Form1 form = new ImageSeg.Form1())
            {
                form.Open(TwoRegions());
                form.PictureMouse(null, new MouseEventArgs(MouseButtons.Left, 1, 2, 4, 0));
                form.PictureMouse(null, new MouseEventArgs(MouseButtons.Right, 1, 9, 4, 0));
                Assert.Null(form.Segment());
                // Each of the eight rows reads six 1s for the red half and then six 2s for the
                // blue half.
                Assert.Equal(string.Concat(System.Linq.Enumerable.Repeat("111111222222", 8)), Marks(form));
                Bitmap shown = (Bitmap)form.picture.Image;
                Assert.Equal(Color.FromArgb(200, 30, 30).ToArgb(), shown.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), shown.GetPixel(11, 7).ToArgb());
            }
        }
        finally
        {
            Module1.DomainUnload(null, System.EventArgs.Empty);
        }
    }

    [Fact]
    public void SegmentRefusesWithoutAPictureOrBothMarks()
    {
        using (ImageSeg.Form1 form = new ImageSeg.Form1())
        {
            // No picture is open yet, so Segment refuses.
            Assert.NotNull(form.Segment());
            form.Open(TwoRegions());
            form.PictureMouse(null, new MouseEventArgs(MouseButtons.Left, 1, 2, 4, 0));
            string before = Marks(form);
            // With only the left-button mark placed, Segment refuses and the marks stay as they
            // were.
            Assert.NotNull(form.Segment());
            Assert.Equal(before, Marks(form));
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ImageSeg
{
    /// <summary>
    /// The main window. Open a picture, mark the object with the left button and the background
    /// with the right one, and Segment cuts the object out by a minimum graph cut.
    /// </summary>
    internal unsafe class Form1 : Form
    {
        internal OurImage* image;
        internal PictureBox picture = new PictureBox();

        public Form1()
        {
            Button open = new Button { Text = "Open...", Location = new Point(8, 8) };
            Button segment = new Button { Text = "Segment", Location = new Point(90, 8) };
            open.Click += OpenClick;
            segment.Click += SegmentClick;
            picture.Location = new Point(8, 40);
            picture.SizeMode = PictureBoxSizeMode.AutoSize;
            picture.MouseDown += PictureMouse;
            picture.MouseMove += PictureMouse;
            Controls.AddRange(new Control[] { open, segment, picture });
            Text = "ImageSeg";
            AutoScroll = true;
            ClientSize = new Size(640, 480);
        }

        private void OpenClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Pictures|*.bmp;*.png;*.jpg;*.jpeg;*.gif;*.tif;*.tiff|All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    using (Bitmap bitmap = new Bitmap(dialog.FileName))
                    {
                        Open(bitmap);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the picture into a new OurImage, 3 bytes a pixel with rows packed and no marks,
        /// and shows it. The image opened before is released.
        /// </summary>
        internal void Open(Bitmap bitmap)
        {
            if (image != null)
            {
                Module1.OurImageDelete(image, 1);
            }
            image = Module1.OurImageInit((OurImage*)Module1.@new((uint)sizeof(OurImage)));
            int width = bitmap.Width;
            int height = bitmap.Height;
            byte* pixels = (byte*)Module1.@new((uint)(width * height * 3));
            byte* marks = (byte*)Module1.@new((uint)(width * height));
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width * 3; x++)
                {
                    pixels[y * width * 3 + x] = ((byte*)data.Scan0)[y * data.Stride + x];
                }
            }
            bitmap.UnlockBits(data);
            for (int p = 0; p < width * height; p++)
            {
                marks[p] = 0;
            }
            *(int*)image = width;
            *(int*)((byte*)image + 4) = height;
            *(int*)((byte*)image + 8) = (int)pixels;
            *(int*)((byte*)image + 12) = (int)marks;
            ShowImage();
        }

        /// <summary>
        /// Shows the image's pixels, white where the mark is background: after a cut, the object
        /// on white.
        /// </summary>
        internal void ShowImage()
        {
            int width = *(int*)image;
            int height = *(int*)((byte*)image + 4);
            byte* pixels = (byte*)(*(int*)((byte*)image + 8));
            byte* marks = (byte*)(*(int*)((byte*)image + 12));
            Bitmap view = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = view.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int p = 0; p < width * height; p++)
            {
                byte* shown = (byte*)data.Scan0 + p / width * data.Stride + p % width * 4;
                for (int channel = 0; channel < 3; channel++)
                {
                    shown[channel] = marks[p] == 2 ? (byte)255 : pixels[p * 3 + channel];
                }
                shown[3] = 255;
            }
            view.UnlockBits(data);
            Image old = picture.Image;
            picture.Image = view;
            old?.Dispose();
        }

        /// <summary>
        /// A left-button drag marks object (1), a right-button drag background (2), in a 5 by 5
        /// brush, stored in the marks buffer and drawn red and blue over the picture.
        /// </summary>
        internal void PictureMouse(object sender, MouseEventArgs e)
        {
            byte mark = (byte)(e.Button == MouseButtons.Left ? 1 : e.Button == MouseButtons.Right ? 2 : 0);
            if (image == null || mark == 0)
            {
                return;
            }
            int width = *(int*)image;
            int height = *(int*)((byte*)image + 4);
            byte* marks = (byte*)(*(int*)((byte*)image + 12));
            Bitmap view = (Bitmap)picture.Image;
            for (int y = Math.Max(e.Y - 2, 0); y <= e.Y + 2 && y < height; y++)
            {
                for (int x = Math.Max(e.X - 2, 0); x <= e.X + 2 && x < width; x++)
                {
                    marks[y * width + x] = mark;
                    view.SetPixel(x, y, mark == 1 ? Color.Red : Color.Blue);
                }
            }
            picture.Invalidate();
        }

        private void SegmentClick(object sender, EventArgs e)
        {
            string missing = Segment();
            if (missing != null)
            {
                MessageBox.Show(this, missing, Text);
            }
        }

        /// <summary>
        /// Cuts the image by max flow: a node per pixel, an arc pair between 4-neighbours of
        /// capacity expf(-beta * d), object marks tied to the source and background marks to the
        /// sink. Each pixel's side goes into the marks buffer (1 object, 2 background), and the
        /// object is shown on white. Returns what is missing, or null when the cut ran.
        /// </summary>
        internal string Segment()
        {
            if (image == null)
            {
                return "Open a picture first.";
            }
            int width = *(int*)image;
            int height = *(int*)((byte*)image + 4);
            byte* pixels = (byte*)(*(int*)((byte*)image + 8));
            byte* marks = (byte*)(*(int*)((byte*)image + 12));
            bool objectMarked = false;
            bool backgroundMarked = false;
            for (int p = 0; p < width * height; p++)
            {
                objectMarked |= marks[p] == 1;
                backgroundMarked |= marks[p] == 2;
            }
            if (!objectMarked)
            {
                return "Mark the object with the left mouse button first.";
            }
            if (!backgroundMarked)
            {
                return "Mark the background with the right mouse button first.";
            }

            Graph* graph = Module1.GraphInit((Graph*)Module1.@new((uint)sizeof(Graph)), null);
            Graph.node_st*[] nodes = new Graph.node_st*[width * height];
            for (int p = 0; p < width * height; p++)
            {
                nodes[p] = Module1.add_node(graph);
                if (marks[p] != 0)
                {
                    float cap = (float)Module1.maxValue;
                    Module1.add_cut_constant(graph, nodes[p], marks[p] == 1 ? cap : 0f, marks[p] == 2 ? cap : 0f);
                }
            }
            // beta is 1 / (2 * mean d) over the neighbour pairs; the first pass sums d, the second
            // adds the arcs.
            double total = 0;
            int pairs = 0;
            float beta = 1f;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int p = 0; p < width * height; p++)
                {
                    // The right neighbour, then the one below.
                    for (int down = 0; down < 2; down++)
                    {
                        int q = down == 0 ? p + 1 : p + width;
                        if (down == 0 ? q % width == 0 : q >= width * height)
                        {
                            continue;
                        }
                        float d = Module1.fast_d_rgb_lower(pixels + p * 3, pixels + q * 3);
                        if (pass == 0)
                        {
                            total += d;
                            pairs++;
                        }
                        else
                        {
                            float cap = Module1.expf(-beta * d);
                            Module1.add_edge(graph, nodes[p], nodes[q], cap, cap);
                        }
                    }
                }
                if (total > 0)
                {
                    beta = (float)(pairs / (2 * total));
                }
            }
            Module1.maxflow(graph);
            for (int p = 0; p < width * height; p++)
            {
                marks[p] = (byte)(Module1.WhatSegment(graph, nodes[p]) == Graph.termtype.SOURCE ? 1 : 2);
            }
            Module1.free_graph(graph, 1);
            ShowImage();
            return null;
        }
    }
}

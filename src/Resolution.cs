using System;

namespace ImageTools
{
    /// <summary>
    /// An image's size in pixels; the string form "640x480" is the key under which equal sizes
    /// are grouped.
    /// </summary>
    class Resolution
    {
        public int Width;
        public int Height;

        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public override string ToString()
        {
            return Width + "x" + Height;
        }
    }
}

/*
 * Two plain mutable structs: one pairs a byte count with a sample count per pixel, the other holds
 * an integer x and y. Neither constructor checks its values.
 */
namespace Storage.CrmDataProvider.Graphics
{
    public struct PNGPixelSample {
        public PNGPixelSample(byte inbytesPerPixel, byte insamplesPerPixel)
        {
            this.bytesPerPixel = inbytesPerPixel;
            this.samplesPerPixel = insamplesPerPixel;
        }

        public byte bytesPerPixel;
        public byte samplesPerPixel;
    }

    public struct PNGPoint
    {
        public PNGPoint(int inX, int inY)
        {
            x = inX;
            y = inY;
        }

        public int x;
        public int y;
    }
}

/*
 * Stores one RGBA pixel plus a flag marking it as greyscale, and cannot be changed once built. The
 * greyscale constructor copies its single value into red, green and blue, and both short
 * constructors set alpha to 255. Equality and hashing use all five fields, so the flag counts.
 */
namespace Storage.CrmDataProvider.Graphics
{
    [Reviewed]
    public struct Pixel
    {
        private readonly byte red;
        private readonly byte green;
        private readonly byte blue;
        private readonly byte alpha;
        private readonly bool isGrayscale;

        public Pixel(byte r, byte g, byte b, byte a, bool isGrayscale)
        {
            this.red = r;
            this.green = g;
            this.blue = b;
            this.alpha = a;
            this.isGrayscale = isGrayscale;
        }

        public Pixel(byte r, byte g, byte b)
        {
            this.red = r;
            this.green = g;
            this.blue = b;
            this.alpha = 255;
            this.isGrayscale = false;
        }

        public Pixel(byte grayscale)
        {
            this.red = grayscale;
            this.green = grayscale;
            this.blue = grayscale;
            this.alpha = 255;
            this.isGrayscale = true;
        }

        public byte R { get { return this.red; } }
        public byte G { get { return this.green; } }
        public byte B { get { return this.blue; } }
        public byte A { get { return this.alpha; } }
        public bool IsGrayscale { get { return this.isGrayscale; } }

        /// <summary>
        /// The flag is compared too. new Pixel(10) and new Pixel(10, 10, 10) have equal R, G, B and
        /// A but differ in IsGrayscale, so they are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Pixel)
            {
                var o = (Pixel)obj;
                return this.IsGrayscale == o.IsGrayscale &&
                       this.A == o.A &&
                       this.R == o.R &&
                       this.G == o.G &&
                       this.B == o.B;
            }
            return false;
        }

        public bool Equals(Pixel other)
        {
            return this.R == other.R &&
                   this.G == other.G &&
                   this.B == other.B &&
                   this.A == other.A &&
                   this.IsGrayscale == other.IsGrayscale;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the five fields with the multiplier 397 inside unchecked, so overflow
                // wraps instead of throwing. It uses the same fields as Equals, so equal pixels
                // get the same hash.
                return ((((R.GetHashCode() * 397) ^ G.GetHashCode()) * 397 ^ B.GetHashCode()) * 397 ^ A.GetHashCode()) * 397 ^ IsGrayscale.GetHashCode();
            }
        }

        public override string ToString()
        {
            return $"Red: {this.R}, Green: {this.G}, Blue: {this.B}, Alpha: {this.A}";
        }
    }
}

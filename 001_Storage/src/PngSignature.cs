using System;
using System.Text;

/// <summary>
/// Represents the signature bytes of a PNG Image file (Header).
/// </summary>
[Reviewed]
internal struct PngSignature
{
    private readonly int byte0;
    private readonly int byte1;
    private readonly int byte2;
    private readonly int byte3;
    private readonly int byte4;
    private readonly int byte5;
    private readonly int byte6;
    private readonly int byte7;
    private readonly bool isValid;

    /// <summary>
    /// Initializes a new instance of the <see cref="PngSignature"/> struct.
    /// </summary>
    /// <param name="byte0">The first signature byte.</param>
    /// <param name="byte1">The second signature byte.</param>
    /// <param name="byte2">The third signature byte.</param>
    /// <param name="byte3">The fourth signature byte.</param>
    /// <param name="byte4">The fifth signature byte.</param>
    /// <param name="byte5">The sixth signature byte.</param>
    /// <param name="byte6">The seventh signature byte.</param>
    /// <param name="byte7">The eighth signature byte.</param>
#pragma warning disable CA1822
    public PngSignature(int byte0, int byte1, int byte2, int byte3, int byte4, int byte5, int byte6, int byte7)
    {
        this.byte0 = byte0;
        this.byte1 = byte1;
        this.byte2 = byte2;
        this.byte3 = byte3;
        this.byte4 = byte4;
        this.byte5 = byte5;
        this.byte6 = byte6;
        this.byte7 = byte7;

        // The result is computed once here. default(PngSignature) leaves isValid false because its
        // fields are zero and false.
        this.isValid = byte0 == ExpectedSignature[0] &&
                       byte1 == ExpectedSignature[1] &&
                       byte2 == ExpectedSignature[2] &&
                       byte3 == ExpectedSignature[3] &&
                       byte4 == ExpectedSignature[4] &&
                       byte5 == ExpectedSignature[5] &&
                       byte6 == ExpectedSignature[6] &&
                       byte7 == ExpectedSignature[7];
    }
#pragma warning restore CA1822

    /// <summary>
    /// Gets the logical Signature for PNG (Valid).
    /// </summary>
    public static readonly byte[] ExpectedSignature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Gets the first signature byte.
    /// </summary>
    /// <returns>The first signature byte.</returns>
    public int Byte0()
    {
        return this.byte0;
    }

    /// <summary>
    /// Gets the second signature byte.
    /// </summary>
    /// <returns>The second signature byte.</returns>
    public int Byte1()
    {
        return this.byte1;
    }

    /// <summary>
    /// Gets the third signature byte.
    /// </summary>
    /// <returns>The third signature byte.</returns>
    public int Byte2()
    {
        return this.byte2;
    }

    /// <summary>
    /// Gets the fourth signature byte.
    /// </summary>
    /// <returns>The fourth signature byte.</returns>
    public int Byte3()
    {
        return this.byte3;
    }

    /// <summary>
    /// Gets the fifth signature byte.
    /// </summary>
    /// <returns>The fifth signature byte.</returns>
    public int Byte4()
    {
        return this.byte4;
    }

    /// <summary>
    /// Gets the sixth signature byte.
    /// </summary>
    /// <returns>The sixth signature byte.</returns>
    public int Byte5()
    {
        return this.byte5;
    }

    /// <summary>
    /// Gets the seventh signature byte.
    /// </summary>
    /// <returns>The seventh signature byte.</returns>
    public int Byte6()
    {
        return this.byte6;
    }

    /// <summary>
    /// Gets the eighth signature byte.
    /// </summary>
    /// <returns>The eighth signature byte.</returns>
    public int Byte7()
    {
        return this.byte7;
    }

    /// <summary>
    /// Gets a logical Indicator that the Image is Valid (Based on Header).
    /// </summary>
    /// <returns>True if Valid.</returns>
    public bool IsValid()
    {
        return this.isValid;
    }

    /// <summary>
    /// Returns a formatted String of the signature bytes.
    /// </summary>
    /// <returns>A formatted String of the signature bytes.</returns>
    public override string ToString()
    {
        // The resource format may reference indices 0 to 7 only. A higher index throws
        // FormatException.
        return string.Format(StringResources.GetString(-1797611112), this.Byte0(), this.Byte1(), this.Byte2(), this.Byte3(), this.Byte4(), this.Byte5(), this.Byte6(), this.Byte7());
    }
}

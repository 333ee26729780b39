using System;

namespace Storage.CrmDataProvider.Graphics
{
    /// <summary>
    /// Holds information about a single chunk within a PNG image
    /// </summary>
    /// <remarks>
    /// <para>Within a PNG image, all data is stored in chunks, each of which has the following layout:</para>
    /// <list type="table">
    ///     <listheader>
    ///         <term>Offset</term>
    ///         <description>Length</description>
    ///         <description>Contents</description>
    ///     </listheader>
    ///     <item>
    ///         <term>0</term>
    ///         <description>4 bytes</description>
    ///         <description>Length of the data (<see cref="Length"/>)</description>
    ///     </item>
    ///     <item>
    ///         <term>4</term>
    ///         <description>4 bytes</description>
    ///         <description>Chunk name in ASCII (<see cref="Name"/>)</description>
    ///     </item>
    ///     <item>
    ///         <term>8</term>
    ///         <description>Variable</description>
    ///         <description>Chunk data</description>
    ///     </item>
    ///     <item>
    ///         <term>8 + Length(X)</term>
    ///         <description>4 bytes</description>
    ///         <description>CRC32 for bytes starting at offset 4 of length 4 + Length(X)</description>
    ///     </item>
    /// </list>
    /// </remarks>
    [Reviewed]
    public struct ChunkHeader
    {
        private readonly long position;
        private readonly int length;
        private readonly string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChunkHeader"/> class
        /// </summary>
        /// <param name="position">The position the chunk starts in the file</param>
        /// <param name="length">The length of the data within the chunk</param>
        /// <param name="name">The name of the chunk</param>
        /// <exception cref="ArgumentException">Thrown when <paramref name="length"/> is less than zero</exception>
        public ChunkHeader(long position, int length, string name)
        {
            if (length < 0) throw new ArgumentException(String.Format("Length must be >= 0 (length: {0}, position: {1})", length, position));

            this.position = position;
            this.length = length;
            this.name = name;
        }

        /// <summary>
        /// Gets the position of this chunk in the file
        /// </summary>
        public long Position => this.position;

        /// <summary>
        /// Gets the length of this chunk's body
        /// </summary>
        public int Length => this.length;

        /// <summary>
        /// Gets the name of this chunk
        /// </summary>
        public string Name => this.name;

        /// <summary>
        /// Gets a value indicating whether this chunk is critical (first letter of name is upper case)
        /// </summary>
        /// <remarks>If a chunk is critical then an image will not display if this chunk is removed or modified</remarks>
        public bool IsCritical => char.IsUpper(Name[0]);

        /// <summary>
        /// Gets a value indicating whether this chunk is public (second letter of name is upper case)
        /// </summary>
        public bool IsPublic => char.IsUpper(Name[1]);

        /// <summary>
        /// Gets a value indicating whether this chunk is safe to copy if it has been modified (fourth letter of name is lower case)
        /// </summary>
        /// <remarks>If the chunk has been modified and this property is false them the image should not be displayed</remarks>
        public bool IsSafeToCopy => char.IsLower(Name[3]);

        /// <summary>
        /// Returns the name, start and length of this chunk
        /// </summary>
        public override string ToString()
        {
            return String.Format("Name: {0}, Start: {1}, Length: {2}", this.Name, this.Position, this.Length);
        }
    }
}

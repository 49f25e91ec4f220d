/*
 * Decodes CD+G karaoke graphics from a copied byte buffer of 24-byte packets into a 300×216 grid
 * of 4-bit palette indexes plus a 16-entry ARGB palette. Advance replays packets up to a playback
 * time, and CopyVisible renders the scrolled 288×192 inner window through the palette. Pixels,
 * palette, packet position and scroll offsets are shared state. Decode changes that state one
 * packet at a time.
 */
namespace EvvaDex.Android.Foundation;
public sealed class CdgDecoder
{
    public const int Width = 300, Height = 216, MaximumBytes = 16 * 1024 * 1024;
    readonly byte[] source, pixels = new byte[Width * Height];
    readonly int[] palette = new int[16];
    int packet, xOffset, yOffset;
    public CdgDecoder(byte[] source)
    {
        // The length must be a whole number of packets, with at least one and at most 16 MB.
        if (source.Length < 24 || source.Length > MaximumBytes || source.Length % 24 != 0) throw new InvalidDataException("Choose a complete CDG file no larger than 16 MB.");
        this.source = (byte[])source.Clone();
        Reset();
    }
    void Reset() { Array.Clear(pixels); Array.Fill(palette, unchecked((int)0xff000000)); packet = xOffset = yOffset = 0; }
    public void Advance(long milliseconds)
    {
        // Packets are consumed at 300 per second. For example, 1000 ms gives target 300, capped at
        // the packet count.
        int target = (int)Math.Min(source.Length / 24, Math.Max(0, milliseconds) / 10.0 * 3.0);
        // Going backward resets everything and replays from packet zero, because later packets
        // depend on earlier state.
        if (target < packet) Reset();
        while (packet < target) { Decode(source.AsSpan(packet * 24, 24)); packet++; }
    }
    public void CopyVisible(int[] destination)
    {
        if (destination.Length != 288 * 192) throw new ArgumentException(nameof(destination));
        // Each offset skips the 6-pixel side border and 12-pixel top border, plus the scroll
        // offsets. At most, y=191+12+11=214 and x=287+6+5=298, so the index stays inside the grid.
        for (int y = 0; y < 192; y++) for (int x = 0; x < 288; x++) destination[y * 288 + x] = palette[pixels[(y + 12 + yOffset) * Width + x + 6 + xOffset]];
    }
    void Decode(ReadOnlySpan<byte> p)
    {
        // Only packets whose low 6 bits of the command byte equal 9 are drawn. Every other packet
        // is ignored.
        if ((p[0] & 63) != 9) return;
        var data = p.Slice(4, 16);
        switch ((p[1] & 63))
        {
        // Only applies when the repeat nibble is zero.
        case 1: if ((data[1] & 15) != 0) break; Array.Fill(pixels, (byte)(data[0] & 15)); break;
        case 2:
            for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++) if (x < 6 || x >= 294 || y < 12 || y >= 204) pixels[y * Width + x] = (byte)(data[0] & 15); break;
        case 6: case 38:
            // Tiles with nonzero channel bits are skipped.
            if (((data[0] & 48) >> 2 | (data[1] & 48) >> 4) != 0) break;
            int row = (data[2] & 31) * 12, column = (data[3] & 63) * 6;
            // Row 17 × 12 = 204 and column 49 × 6 = 294 are the last tiles that still fit.
            if (row >= Height || column >= Width) break;
            for (int r = 0; r < 12; r++) for (int c = 0; c < 6; c++)
            {
                // Bit 32>>c picks pixel c from left to right. A set bit takes the second colour
                // byte and a clear bit takes the first.
                byte value = (byte)(data[(data[4 + r] & (32 >> c)) != 0 ? 1 : 0] & 15);
                int offset = (row + r) * Width + column + c;
                pixels[offset] = (p[1] & 63) == 38 ? (byte)(pixels[offset] ^ value) : value;
            }
            break;
        case 20: case 24:
            xOffset = Math.Min(5, data[1] & 7); yOffset = Math.Min(11, data[2] & 15);
            int deltaX = ((data[1] >> 4) & 3) == 1 ? 6 : ((data[1] >> 4) & 3) == 2 ? -6 : 0;
            int deltaY = ((data[2] >> 4) & 3) == 1 ? 12 : ((data[2] >> 4) & 3) == 2 ? -12 : 0;
            if (deltaX == 0 && deltaY == 0) break;
            var copy = (byte[])pixels.Clone();
            for (int y = 0; y < Height; y++) for (int x = 0; x < Width; x++)
            {
                int sourceX = x - deltaX, sourceY = y - deltaY;
                // For instruction 20, pixels shifted in from outside are filled with the preset
                // colour. For 24, the image wraps, so deltaX=6 at x=0 reads column 294.
                pixels[y * Width + x] = (p[1] & 63) == 20 && (sourceX < 0 || sourceX >= Width || sourceY < 0 || sourceY >= Height) ? (byte)(data[0] & 15) : copy[((sourceY + Height) % Height) * Width + (sourceX + Width) % Width];
            }
            break;
        case 30: case 31:
            int first = (p[1] & 63) == 30 ? 0 : 8;
            // Two 6-bit bytes form a 12-bit value holding red, green and blue nibbles. Multiplying
            // by 17 maps 15 to 255.
            for (int i = 0; i < 8; i++) { int color = ((data[i*2] & 63) << 6) | (data[i*2+1] & 63); palette[first + i] = unchecked((int)(0xff000000 | (((color >> 8) & 15) * 17u << 16) | (((color >> 4) & 15) * 17u << 8) | ((color & 15) * 17u))); }
            break;
        }
    }
}

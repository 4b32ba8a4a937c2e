// Stand-in for the LZ4 codec that AssetsTools.NET carries (LZ4ps.LZ4Codec): only the
// high-compression encoder that D3D11ShaderCompiler looks up by name, handed on to
// K4os.Compression.LZ4.
using K4os.Compression.LZ4;

namespace LZ4ps
{
    public static class LZ4Codec
    {
        /// <summary>
        /// Returns a bare LZ4 block with no frame and no length prefix, because the shader asset
        /// records the compressed and decompressed lengths in fields of its own.
        /// </summary>
        public static byte[] Encode64HC(byte[] input, int inputOffset, int inputLength)
        {
            byte[] output = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength)];
            int length = K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, 0, output.Length, LZ4Level.L09_HC);
            // A buffer of the maximum output size always suffices, so a negative length means the
            // arguments themselves were wrong.
            if (length < 0) throw new ArgumentException("LZ4 encoding failed for the given range.");
            Array.Resize(ref output, length);
            return output;
        }
    }
}

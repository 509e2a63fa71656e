/*
 * Lists the compression strategy choices: default, filtered or Huffman-only coding.
 */
namespace BestHTTP.Decompression.Zlib
{
public enum CompressionStrategy
{
	Default = 0,
	Filtered = 1,
	HuffmanOnly = 2
}
}

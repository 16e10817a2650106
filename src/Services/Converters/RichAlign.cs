/*
 * Horizontal alignments for text: left, center, right or justified.
 */
using System.Security.Cryptography;

namespace TaldeBex.Services.Converters;

public enum RichAlign { Left, Center, Right, Justify }

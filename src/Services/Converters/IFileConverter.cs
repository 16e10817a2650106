/*
 * Contract for converters: CanHandle says whether a converter takes a file, and ConvertAsync
 * produces a ConversionResult for it.
 */
using TaldeBex.Models;

namespace TaldeBex.Services.Converters;

public interface IFileConverter
{
    bool CanHandle(string extension, FileCategory category);
    Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice targetSlice, UserSettings settings);
}

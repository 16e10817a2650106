/*
 * Column modes Auto, Text and Skip, where Auto is value 0 and so the default.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using WP = DocumentFormat.OpenXml.Wordprocessing;

namespace TaldeBex.Services;

public enum TableColumnType { Auto, Text, Skip }

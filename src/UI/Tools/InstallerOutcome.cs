/*
 * The four outcomes an installer step can report, where Installed is value 0 and so the default.
 */
using System.Media;
using System.Windows;

namespace TaldeBex.UI.Tools;

public enum InstallerOutcome { Installed, Later, Never, Cancelled }

using System.Windows;
using TaldeBex.ViewModels;

namespace TaldeBex.UI.Tools;

namespace TaldeBex.ViewModels;

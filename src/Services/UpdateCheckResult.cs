namespace TaldeBex.Services;

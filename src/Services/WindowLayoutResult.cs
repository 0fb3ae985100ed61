/*
 * Immutable value holding a window's position, size and minimum size, compared by value.
 */
namespace ZalriTia.Services;

public readonly record struct WindowLayoutResult(
    double Left,
    double Top,
    double Width,
    double Height,
    double MinWidth,
    double MinHeight);

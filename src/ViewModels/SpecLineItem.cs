/*
 * Holds one label-and-value text pair, settable only during initialization.
 */
namespace PelraLio.ViewModels
{
    public sealed class SpecLineItem
    {
        public string Label { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
    }
}

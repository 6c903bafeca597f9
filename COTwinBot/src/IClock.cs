/*
 * Declares a clock abstraction that exposes elapsed time in seconds.
 */
namespace COTwinBot
{
    public interface IClock { double Seconds { get; } }
}

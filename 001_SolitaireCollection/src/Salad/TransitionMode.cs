/*
 * Phases of screen transitions: start, running and done steps for fading and sliding.
 */
namespace Salad
{
    public enum TransitionMode
    {
        None,
        StartFadingIn,
        FadingIn,
        FadedIn,
        StartFadingOut,
        FadingOut,
        StartSlidingIn,
        SlidingIn,
        SlidIn,
        StartSlidingOut,
        SlidingOut,
    }
}

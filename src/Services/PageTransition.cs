/*
 * Three page transitions: sideways slide, rise and fade, plain fade.
 */
namespace Melrizo.Services;

public enum PageTransition
{
    SlideSideways,
    RiseAndFade,
    Fade,
}

/*
 * One onboarding slide, described only by the source of its image.
 */
namespace MelviNex.Models;

public class OnboardingSlide
{
    public string ImageSource { get; set; } = string.Empty;
}

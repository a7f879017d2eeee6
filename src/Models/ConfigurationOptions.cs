/*
 * Options from the job file; X-Plane automatic layering stays on unless set false.
 */
namespace Saturn.Models
{
    public class ConfigurationOptions
    {
        public XPlaneOptions XP { get; set; } = new();
    }

    public class XPlaneOptions
    {
        public bool EnableAutomaticLayering { get; set; } = true;
    }
}

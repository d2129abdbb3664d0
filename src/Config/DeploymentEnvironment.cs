/*
 * Lists the three deployment environments a build can target.
 */
namespace HotelTogether.Config
{
    public enum DeploymentEnvironment : byte { Development, Staging, Production }
}

/*
 * Angle unit codes numbered 0 to 4: unknown, unspecified, degrees, radians and grads.
 */
namespace SvgNet.SvgTypes
{
	public enum SvgAngleType
	{
		SVG_ANGLETYPE_UNKNOWN = 0,
		SVG_ANGLETYPE_UNSPECIFIED = 1,
		SVG_ANGLETYPE_DEG = 2,
		SVG_ANGLETYPE_RAD = 3,
		SVG_ANGLETYPE_GRAD = 4
	}
}

/*
 * Returns a fixed text reporting the billing version from Consts.Version.
 */
namespace ValnoVo.Application.Api
{
	using System;

	public class InfoControllers : BaseControllers
	{
		public static string About()
		{
			return "Current billing version is " + Consts.Version;
		}
	}
}

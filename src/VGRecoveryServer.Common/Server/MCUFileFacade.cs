/*
 * Declares editing operations on the MCUs of a JPEG: render an image, read display values at three
 * points of one component, shift DC values from a start MCU, correct a colour range, clone or
 * delete runs of MCUs, and save the result to a file. Most methods take y before x; CloneMCUs
 * takes x first and may leave the target position null.
 */
using System;

namespace VGRecoveryServer.Common.Server
{
	public interface MCUFileFacade
	{
		Object GetImage(MCURenderType renderType, int? component);

		Object GetMCUDisplayValues(int component, int p1Y, int p1X, int p2Y, int p2X, int p3y, int p3x, out int dcQuant);

		bool UpdateDCValuesFromStartMCU(int component, int startY, int startX, int value);
		bool AutoCorrectColorRange(int y, int x, int length);

		void SaveJPEGFile(String targetFile);

		bool CloneMCUs(int x1, int y1, int length, int? x2, int? y2, bool overwrite);
		
		bool DeleteMCUs(int startY, int startX, int length);
	}
}

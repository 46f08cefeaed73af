/*
 * Parses a text sensor reply into four channel readings, which are parsed as integers but stored
 * as doubles.
 */
using System;

namespace ZALVERO.ATE.MKVIIIConnection
{
	public class Series4000Data
	{
		public double Channel0 { get; set; }
		public double Channel1 { get; set; }
		public double Channel2 { get; set; }
		public double Channel3 { get; set; }

		public Series4000Data(string dataResponse)
		{
			ParseData(dataResponse);
		}

		private int ParseChannel(string channelData)
		{
			if (int.TryParse(channelData, out var value))
			{
				return value;
			}
			return 0;
		}

		private void ParseData(string data)
		{
			// Empty fields are dropped before indexing. Example: "Data12,34,,56,x" gives 12, 34,
			// 56 and 0, because a non-integer field parses as 0.
			var channelData = data.Replace("Data", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			Channel0 = ParseChannel(channelData[0]);
			Channel1 = ParseChannel(channelData[1]);
			Channel2 = ParseChannel(channelData[2]);
			Channel3 = ParseChannel(channelData[3]);
		}
	}
}

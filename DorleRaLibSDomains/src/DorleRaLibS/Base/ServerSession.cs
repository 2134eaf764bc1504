using System;
using System.Linq;

namespace DorleRaLibS.Base
{
    public partial class ServerSession
    {
        /// <summary>
        /// Reads the reference channels of a file as typed in the file table: channel numbers as
        /// shown (from 1), separated by ';', ',' or spaces, e.g. "1;3" gives the indices {0, 2}.
        /// Empty or null text gives no channels.
        /// </summary>
        public static int[] ParseChannels(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return new int[0];
            }
            return s.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x) - 1).ToArray();
        }
    }
}

/*
 * Holds the progress value parsed from an erase status reply. The ASCII text is searched for
 * "Status:" followed by digits, and IsReady is true only at 100. For example, "Status: 42" gives
 * Status 42, which is not ready.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Selsatia.LanGateway
{
    public class EraseStatus
    {
        #region fields

        private int status;

        #endregion fields

        #region constructors

        public EraseStatus()
        {
            status = 0;
        }

        #endregion constructors

        #region properties

        public int Status
        {
            get { return status; }
        }

        public bool IsReady
        {
            get { return status == 100; }
        }

        #endregion properties

        #region methods

        public static EraseStatus Parse(byte[] message, int length)
        {
            return EraseStatus.Parse(Encoding.ASCII.GetString(message, 0, length));
        }

        private static EraseStatus Parse(String message)
        {
            EraseStatus eraseStatus = new EraseStatus();
            Regex regEx1 = new Regex(
                @"Status:\s*([0-9]+)");
            Match m1 = regEx1.Match(message);
            // Without a match the group value is empty and Int32.Parse throws FormatException;
            // digits beyond the int range throw OverflowException.
            eraseStatus.status = Int32.Parse(m1.Groups[1].Value);

            return eraseStatus;
        }

        #endregion methods
    }
}

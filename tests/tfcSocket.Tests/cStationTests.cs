/*
 * Checks that a cStation keeps only its last 100 readings and returns the newest reading of a
 * given type.
 */
using System.Threading;
using Xunit;

namespace tfcSocket.Tests
{
    public class cStationTests
    {
        private static TFCMSG Lectura(enTFCmessageType tipus, string dades)
        {
            TFCMSG msg = new TFCMSG();
            msg.From = 1;
            msg.To = 999;
            msg.Type = (int)tipus;
            msg.Data = dades;
            return msg;
        }

        [Fact]
        public void Ring_KeepsLastHundredAndGivesNewestOfType()
        {
            cStation st = new cStation();
            st.LastMessage = Lectura(enTFCmessageType.MSG_HALL, "1");
            Assert.Equal("1", st.getLectura(enTFCmessageType.MSG_HALL).Dades);

            // 105 lectures més: la del hall surt de l'anella i la més nova queda passat el tomb
            for (int i = 0; i < 105; i++)
            {
                Thread.Sleep(1);
                st.LastMessage = Lectura(enTFCmessageType.MSG_TEMPERATURE, i.ToString());
            }
            // After 106 readings in a ring of 100, the hall reading has been overwritten, while
            // reading 104 is the newest even though the ring has wrapped.
            Assert.Null(st.getLectura(enTFCmessageType.MSG_HALL));
            Assert.Equal("104", st.getLectura(enTFCmessageType.MSG_TEMPERATURE).Dades);
        }
    }
}

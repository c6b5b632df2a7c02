/*
 * Holds one QSO row for display, filled either from one ADIF record line or field by field.
 * Setting STATUS also sets STATUSIMAGE to a matching icon path, so the two stay in step whenever
 * the status changes through the property.
 */
using System;

namespace BELNOLIN.eQSLDownloader
{
    public class QSO
    {
        /// <summary>
        /// Backing field for STATUS; the parameterless constructor leaves it at DOWNLOADING, the
        /// enum's zero value, with STATUSIMAGE still null because the setter never runs.
        /// </summary>
        private enmStatus status;

        public QSO()
        {

        }

        public QSO(string qsoLine)
        {
            // Splits on '<' so each part looks like NAME:length>value; the name is the text before
            // the first ':', upper-cased, and the value is everything after the first '>', with
            // the length ignored. For "<CALL:3>ABC <EOR>" the parts are "", "CALL:3>ABC " and
            // "EOR>": the empty part and EOR (no ':') are skipped, and CALL becomes "ABC " with
            // its trailing space, since only MODE is trimmed.
            string[] parts = qsoLine.Split('<');
            foreach (string part in parts)
            {
                if (!String.IsNullOrEmpty(part) & part.IndexOf(':') >= 0)
                {
                    // Unknown field names are ignored, and a repeated field keeps its last value.
                    switch (part.Substring(0, part.IndexOf(':')).ToUpper())
                    {
                        case "CALL":
                            CALL = part.Substring(part.IndexOf('>') + 1);
                            break;
                        case "QSO_DATE":
                            DATE = part.Substring(part.IndexOf('>') + 1);
                            break;
                        case "TIME_ON":
                            TIME = part.Substring(part.IndexOf('>') + 1);
                            break;
                        case "BAND":
                            BAND = part.Substring(part.IndexOf('>') + 1);
                            break;
                        case "MODE":
                            MODE = part.Substring(part.IndexOf('>') + 1).Trim();
                            break;
                        case "RST_SENT":
                            RST = part.Substring(part.IndexOf('>') + 1);
                            break;
                        case "QSLMSG":
                            QSLMESSAGE = part.Substring(part.IndexOf('>') + 1);
                            break;
                    }
                }
            }
            SELECTED = true;
            STATUS = enmStatus.WAITING;
        }

        /// <summary>
        /// Copies the values as given without parsing; info is not stored.
        /// </summary>
        public QSO(string call, string date, string time, string band, string mode, string rst, string message, bool selected, string info)
        {
            CALL = call;
            DATE = date;
            TIME = time;
            BAND = band;
            MODE = mode;
            RST = rst;
            QSLMESSAGE = message;
            SELECTED = selected;
            STATUS = enmStatus.WAITING;
        }

        public string CALL { get; set; }
        public string DATE { get; set; }
        public string TIME { get; set; }
        public string BAND { get; set; }
        public string MODE { get; set; }
        public string RST { get; set; }
        public string QSLMESSAGE { get; set; }
        public bool SELECTED { get; set; }
        public enmStatus STATUS
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
                // NEW and OK share the same icon.
                switch (value)
                {
                    case enmStatus.DOWNLOADED:
                        STATUSIMAGE = @"\Resources\exclamation-mark.ico";
                        break;
                    case enmStatus.DOWNLOADING:
                        STATUSIMAGE = @"\Resources\settings.ico";
                        break;
                    case enmStatus.WAITING:
                        STATUSIMAGE = @"\Resources\time.ico";
                        break;
                    case enmStatus.NEW:
                    case enmStatus.OK:
                        STATUSIMAGE = @"\Resources\checked.ico";
                        break;
                }
            }
        }

        public enum enmStatus
        {
            DOWNLOADING,
            DOWNLOADED,
            WAITING,
            NEW,
            OK
        }
        public string DOWNLOADTIME { get; set; }
        public string STATUSIMAGE { get; set; }
    }
}

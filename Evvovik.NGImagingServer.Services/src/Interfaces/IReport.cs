/*
 * Timestamped message entry, holding when a report was made and its text.
 */
using System;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
        public interface IReport
        {
            DateTime ReportTime
            {
                get;
                set;
            }

            string strMessage
            {
                get;
                set;
            }
        }

}

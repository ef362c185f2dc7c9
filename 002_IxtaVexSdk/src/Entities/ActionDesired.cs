/*
 * Describes a device action request: header fields naming the message, model, serial and key,
 * optional numeric settings, and lists of analog input, digital output and schedule entries held
 * as positional records.
 */
#region HEAD

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxtaVex.Sdk.Entities
{
    public record ActionDesired
    {
        /// <summary>
        /// Defaults to local time as digits: 13:45:07.123 gives 134507123; the largest, 235959999,
        /// fits an int, and values repeat each day.
        /// </summary>
        public long       Msgid   { get; set; } = Convert.ToInt32(DateTime.Now.ToString("Hmmssfff"));
        public int?       Format  { get; set; }
        public int        Process { get; set; }
        public string     Model   { get; set; }
        /// <summary>
        /// Read and written as "sno" in JSON.
        /// </summary>
        [JsonPropertyName("sno")] public string     Serial  { get; set; }
        public string     Key     { get; set; }
        public List<ActionAin>      Ain     { get; set; }
        public int? Notify                  { get; set; }
        public int? Monitor                 { get; set; }
        public int? OptChkCurr              { get; set; }
        public int? Sht40                   { get; set; }
        public List<ActionDout>     Dout    { get; set; }
        public List<ActionSchedule>  SchCtl { get; set; }
    }

	//- Analog input defines 
	public record ActionAin(int No, int Mode, double Min, double Max, double Prm1, double Prm2);
	public record ActionDout(int No, int Val, int Cnt);
    public record ActionSchedule(int No, int Attr, int On, int Off, int Year, int Mon, int Day, int Hour, int Min, int Sec, int Wday);
}
#endregion

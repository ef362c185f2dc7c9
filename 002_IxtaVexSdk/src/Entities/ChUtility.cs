/*
 * Extension method that turns a ChMode value into a Japanese display label for each listed channel
 * mode.
 */
namespace IxtaVex.Sdk.Entities
{
    /// <summary>
    /// チャンネルモード
    /// </summary>
    public static class ChUtility
    {
        /// <summary>
        /// チャンネルモードの内容を返します
        /// </summary>
        /// <returns>説明</returns>
        public static string ToDescription(this ChMode mode)
        {
            // Values not listed, such as an integer cast to ChMode with no matching member, fall
            // through to ToString, which gives the member name or the number.
            return mode switch
            {
                ChMode.Disabled => "無効",
                ChMode.AD => "AD値",
                ChMode.Current => "電流[4-20mA]",
                ChMode.Voltage => "電圧[0-5V]",
                ChMode.Contact => "接点",
                ChMode.CurrentConversion => "変換値(電流)",
                ChMode.VoltageConversion => "変換値(電圧)",
                ChMode.BuiltInTemperature => "内蔵温度",
                ChMode.BuiltInHumidity => "内蔵湿度",
                ChMode.RssiDisplay => "電波強度",
                _ => mode.ToString(),
            };
        }
    }
}

namespace IxtaVex.Sdk.Entities
{
    /// <summary>
    /// パケットから解析されたデバイスメッセージを表します
    /// </summary>
    public record DeviceMessage
    {
        /// <summary>
        /// 格納されているチャンネル1データ
        /// </summary>
        public double? Ch1 { get; init; }
        /// <summary>
        /// チャンネル1の種別
        /// </summary>
        public int? Type1 { get; init; }

        /// <summary>
        /// 格納されているチャンネル2データ
        /// </summary>
        public double? Ch2 { get; init; }
        /// <summary>
        /// チャンネル2の種別
        /// </summary>
        public int? Type2 { get; init; }

        /// <summary>
        /// 格納されているチャンネル3データ
        /// </summary>
        public double? Ch3 { get; init; }
        /// <summary>
        /// チャンネル3の種別
        /// </summary>
        public int? Type3 { get; init; }

        /// <summary>
        /// オリジナルのパケットデータ
        /// </summary>
        public string? FullPayload { get; init; }

        /// <summary>
        /// パケット種別
        /// </summary>
        public int? MessageCode { get; init; }

        /// <summary>
        /// IDを示します
        /// </summary>
        public long? Msgid { get; init; }

        /// <summary>
        /// 受理結果
        /// </summary>
        public int? Result { get; init; }

        /// <summary>
        /// 受理結果をActionResultに変換して返します
        /// </summary>
        public ActionResult? ActionResult => (ActionResult?)Result;

        /// <summary>
        /// 電源電圧
        /// </summary>
        public double? PowerSupply { get; init; }

        /// <summary>
        /// バイアス利用状況を含む
        /// </summary>
        public int? Status { get; init; }

    }
}

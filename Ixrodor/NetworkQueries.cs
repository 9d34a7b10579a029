namespace Ixrodor
{
	/// <summary>ネットワーククエリの名前が定義されている静的クラスです。</summary>
	public static class NetworkQueries
	{
		/// <summary>アプリケーションの動作時間を秒単位で返します。</summary>
		public const string UpTime = "APP/UPTIME";

		/// <summary>ライブ状態を返します。値は'Y'か'N'です。</summary>
		public const string LiveMode = "UI/LIVEMODE";

		/// <summary>アプリケーションが受信メッセージをスケジュールする方法を取得します。</summary>
		public const string ScheduleDelay = "SCHED/DELAY";

		/// <summary>アプリケーションのバージョンを取得します。</summary>
		public const string SystemVersion = "SYS/VERSION";

		/// <summary>プロセッサのコア数を取得します</summary>
		public const string ProcessorCount = "SYS/PROCCOUNT";
	}
}

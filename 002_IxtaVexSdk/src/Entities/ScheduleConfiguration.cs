/*
 * Mutable record holding one schedule entry as settable properties: a number, an enable flag, an
 * attribute, boolean flags, and date-time fields kept both as ints and as strings. Change
 * notification goes out only through the protected OnPropertyChanged, and the property setters do
 * not call it.
 */
using System.ComponentModel;

namespace IxtaVex.Sdk.Entities;

public record ScheduleConfiguration : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        // Nothing is raised when no handler is attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public int Number { get; set; }
    public bool IsEnabled { get; set; }
    public int Attr { get; set; }
    public bool On1 { get; set; }
    public bool On2 { get; set; }
    public bool On3 { get; set; }
    public bool Off1 { get; set; }
    public bool Off2 { get; set; }
    public bool Off3 { get; set; }
    public bool Data { get; set; }
    public int Year { get; set; }
    /// <summary>
    /// Each string form starts at "-1" to match the constructor's int value, but the pairs are
    /// separate properties that nothing here keeps in sync.
    /// </summary>
    public string YearString { get; set; } = "-1";
    public int Month { get; set; }
    public string MonthString { get; set; } = "-1";
    public int Day { get; set; }
    public string DayString { get; set; } = "-1";
    public int Hour { get; set; }
    public string HourString { get; set; } = "-1";
    public int Min { get; set; }
    public string MinString { get; set; } = "-1";
    public int Sec { get; set; }
    public string SecString { get; set; } = "-1";
    public int Wday { get; set; }

    /// <summary>
    /// スケジュール設定を初期化します
    /// </summary>
    public ScheduleConfiguration()
    {
        Year = -1;
        Month = -1;
        Day = -1;
        Hour = -1;
        Min = -1;
        Sec = -1;
        Wday = -1;
    }
}

/*
 * A meeting record that raises PropertyChanged from each setter. DisplayState is derived from
 * State and Time: while State still holds its initial value it turns into a delayed label once the
 * parsed Time is past. Because that depends on the clock, nothing raises a change when the moment
 * passes, and a caller has to invoke NotifyDisplayState to refresh bound views.
 */
using System;
using System.ComponentModel;

namespace LanCollab.Desktop.Models;

public class MeetingItem : INotifyPropertyChanged
{
    private string _id = System.Guid.NewGuid().ToString();
    private string _title = "";
    private string _host = "";
    private string _hostAccount = "";
    private string _time = "";
    /// <summary>
    /// DisplayState compares against this exact initial string, so a State set to other text is
    /// never reported as delayed.
    /// </summary>
    private string _state = "即将开始";
    private string _participants = "";
    private string _agenda = "";
    private DateTime _createdAt = DateTime.Now;

    public string Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
    public string Title { get => _title; set { _title = value; OnPropertyChanged(nameof(Title)); } }
    public string Host { get => _host; set { _host = value; OnPropertyChanged(nameof(Host)); } }
    public string HostAccount { get => _hostAccount; set { _hostAccount = value; OnPropertyChanged(nameof(HostAccount)); } }
    public string Time
    {
        get => _time;
        // Also signals DisplayState, which depends on Time; unlike State, there is no equality
        // check, so every assignment raises both events.
        set { _time = value; OnPropertyChanged(nameof(Time)); OnPropertyChanged(nameof(DisplayState)); }
    }
    public string State
    {
        get => _state;
        set { if (_state == value) return; _state = value; OnPropertyChanged(nameof(State)); OnPropertyChanged(nameof(DisplayState)); }
    }

    public string DisplayState
    {
        get
        {
            if (_state != "即将开始") return _state;
            // Time that fails to parse, such as an empty string, leaves the state unchanged;
            // parsing uses the current culture and compares against local time.
            if (DateTime.TryParse(_time, out var t) && DateTime.Now > t) return "已延迟";
            return _state;
        }
    }

    /// <summary>
    /// Lets a timer or caller re-evaluate the delay once the clock passes Time.
    /// </summary>
    public void NotifyDisplayState() => OnPropertyChanged(nameof(DisplayState));
    public string Participants { get => _participants; set { _participants = value; OnPropertyChanged(nameof(Participants)); } }
    public string Agenda { get => _agenda; set { _agenda = value; OnPropertyChanged(nameof(Agenda)); } }
    public DateTime CreatedAt { get => _createdAt; set { _createdAt = value; OnPropertyChanged(nameof(CreatedAt)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/*
 * Stores a name and an icon string, each raising PropertyChanged when set.
 */
namespace MakersApp;

public class LearnedActivity : ObservableObject
{
    private string _name = "";
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    
    private string _icon = "";
    public string Icon { get => _icon; set { _icon = value; OnPropertyChanged(); } }
}

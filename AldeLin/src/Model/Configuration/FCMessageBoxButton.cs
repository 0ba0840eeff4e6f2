namespace AldeLin.Model.Configuration
{
    //BeCareful: Codes saved as int, dont change
    public enum FCMessageBoxButton { Ok = 0, Cancel = 1, Yes = 2, No = 3 }
}

namespace AldeLin.Model.Configuration
{
    //Class Fields Changes in workflow///
    public enum WFFieldVisibility { Visible, ReadOnly, Hidden }
}

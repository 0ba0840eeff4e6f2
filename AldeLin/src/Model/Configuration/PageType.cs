using System.Collections.Generic;

namespace AldeLin.Model.Configuration
{
    //BeCareful: Codes saved as int, dont change
    //Convention: Force First Alphabet'ize
    public enum PageType { ListCard, List, Card, Report, Offline, OfflineCard }
}

/*
 * View contract set up by one Init call with object id, service name, web service URL, user,
 * domain, a URL-click callback and a domain-visibility flag.
 */
using System;

namespace AldeLin.About
{
    public interface IAboutThisPageView : IViewBase
    {
        void Init(int objectId, string serviceName, string webServiceUrl, string userName, string domain, Action onWebServiceURLClicked, bool isDomainVisible);
    }
}

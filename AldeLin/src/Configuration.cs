/*
 * Holds the configured pages and answers queries over them: lookups by name or table number, and
 * the main-menu list. The menu list expands pages with several comma-separated orders into one
 * clone per order, filters them by connection mode and sorts them by numeric order.
 */
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin
{
    /// <summary>
    /// Reuses the wrapped exception's message; CurrentConnectionMode stays null unless the second
    /// constructor is used.
    /// </summary>
    public class ConfigLoadedException : Exception
    {
        public CurrentConnectionMode? CurrentConnectionMode { get; private set; }
        public ConfigLoadedException(Exception innerException)
            : base(innerException.Message, innerException)
        {

        }
        public ConfigLoadedException(Exception innerException, CurrentConnectionMode currentConnectionMode)
            : this(innerException)
        {
            CurrentConnectionMode = currentConnectionMode;
        }
    }

    public class Configuration
    {
        IList<Page> _Pages;

        /// <summary>
        /// Keeps the given list itself, so Pages and all queries see later changes to it.
        /// </summary>
        public Configuration(IList<Page> pages)
        {
            _Pages = pages;
        }


        /// <summary>
        /// Used when we build the main menu.
        /// </summary>
        public IOrderedEnumerable<Page> GetMainPages(CurrentConnectionMode connMode)
        {

            IList<Page> listOfPages = new List<Page>();
            foreach (var page in _Pages)
            {
                // Example: Order "3,7" with CategoryLocalizedName "A###B" yields two clones, one
                // with order 3 and category A and one with order 7 and category B.
                string[] orders = page.Order.Split(new char[] { ',' });

                if (orders.Count() > 1)
                {
                    for (int i = 0; i < orders.Count(); i++)
                    {
                        var catCodes = Configuration.GetCategoryCodes(page);
                        Trace.LogInfo("Main menu build: Page: {0}, Localized category code: {1}, order: {2}", page.Name, catCodes[i], orders[i]);
                        var pageClone = page.Clone();
                        pageClone.Order = orders[i];
                        pageClone.CategoryLocalizedName = catCodes[i];
                        listOfPages.Add(pageClone);
                    }
                }
                else
                {
                    // This changes the shared page itself, so the Convert.ToInt32 below gets "0"
                    // rather than an empty string.
                    if (page.DisplayInMenu && string.IsNullOrEmpty(page.Order))
                    {
                        page.Order = "0";
                    }
                    listOfPages.Add(page);
                }
            }

            // Any mode other than Online counts as offline. Auto modes skip the match, and
            // otherwise only offline non-report pages match offline mode.
            bool isOffline = connMode == CurrentConnectionMode.Online ? false : true;
            bool connModeAutoOnlineOffline = ConnectionModeHelper.IsCurrentConnectionModeAutoOnlineOffline(connMode);

            // The query is deferred, so filtering and sorting run when the caller enumerates it.
            var returnOb = from p in listOfPages
                           where p.DisplayInMenu && (connModeAutoOnlineOffline || ((p.IsOffline && !p.IsReportPage) == isOffline))
                           orderby Convert.ToInt32(p.Order)
                           select p;

            return returnOb;
        }
        public static string[] GetCategoryCodes(Page page)
        {
            return StringHelper.Split(page.CategoryLocalizedName, "###", false);
        }

        public IList<Page> Pages
        {
            get
            {
                return _Pages;
            }
        }
        /// <summary>
        /// Returns null when no page has that name.
        /// </summary>
        public Page GetPageByName(string name)
        {
            return _Pages.Where(p => p.Name == name).FirstOrDefault();
        }

        public IList<Page> GetPagesByTableNo(int tableNo)
        {
            return _Pages.Where(p => p.TableNo == tableNo).ToList();
        }
    }

    public class ConfigChangedException : Exception
    {
        public ConfigChangedException()
            : base()
        {

        }
    }
}

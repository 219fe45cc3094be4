namespace Alratra.Hub.Views;

public partial class StorePage
{
    // The page's areas, top to bottom.
    private enum Zone
    {
        /// <summary>
        /// Order matches the on-screen layout, from the search bar down to the similar games.
        /// </summary>
        TopBar,
        Spotlight,
        Filters,
        Rows,
        DetailAction,
        DetailMedia,
        DetailSimilar
    }
}

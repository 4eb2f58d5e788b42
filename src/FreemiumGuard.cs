using System.Linq;

namespace MakersApp;

/// <summary>Free version: counts the sales recorded so far (the sidebar shows it against the limit).</summary>
public static class FreemiumGuard
{
    public static int GetLifetimeSalesCount() => DataService.Projects.Sum(p => p.Sales.Count);
}

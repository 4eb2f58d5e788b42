// Stand-in for the finance period analysis service ("AI report") that the finances screen asks for a
// summary of a month. The real service can't be had; this one computes the summary itself from the
// entries it is given: totals, income and expense by category, best and worst products.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FinancePeriodAnalysis
{
    /// <summary>One booking as handed to the service. Product is empty for entries that are no sale.</summary>
    public record AnalysisEntry(bool IsIncome, string Category, string Product, decimal Amount);

    public class PeriodAnalysis
    {
        public decimal Income { get; init; }
        public decimal Expense { get; init; }
        public decimal Profit => Income - Expense;
        public List<KeyValuePair<string, decimal>> IncomeByCategory { get; init; } = new();
        public List<KeyValuePair<string, decimal>> ExpenseByCategory { get; init; } = new();
        public List<KeyValuePair<string, decimal>> BestProducts { get; init; } = new();
        public List<KeyValuePair<string, decimal>> WorstProducts { get; init; } = new();
    }

    public static class PeriodAnalysisClient
    {
        /// <summary>
        /// Sums the entries by kind and category and ranks the products by their summed amount:
        /// the better half as best, the weakest of the others as worst.
        /// </summary>
        public static Task<PeriodAnalysis> AnalyzeAsync(IEnumerable<AnalysisEntry> entries, int rankCount = 3)
        {
            var list = entries.ToList();
            var products = list.Where(e => e.IsIncome && !string.IsNullOrEmpty(e.Product))
                .GroupBy(e => e.Product)
                .Select(g => new KeyValuePair<string, decimal>(g.Key, g.Sum(e => e.Amount)))
                .ToList();
            // Die bessere Hälfte (höchstens rankCount) zählt als beste, aus dem Rest die schwächsten.
            var best = products.OrderByDescending(p => p.Value).Take(Math.Min(rankCount, (products.Count + 1) / 2)).ToList();
            var result = new PeriodAnalysis
            {
                Income = list.Where(e => e.IsIncome).Sum(e => e.Amount),
                Expense = list.Where(e => !e.IsIncome).Sum(e => e.Amount),
                IncomeByCategory = SumByCategory(list.Where(e => e.IsIncome)),
                ExpenseByCategory = SumByCategory(list.Where(e => !e.IsIncome)),
                BestProducts = best,
                WorstProducts = products.Except(best).OrderBy(p => p.Value).Take(rankCount).ToList()
            };
            return Task.FromResult(result);
        }

        private static List<KeyValuePair<string, decimal>> SumByCategory(IEnumerable<AnalysisEntry> entries) =>
            entries.GroupBy(e => e.Category)
                .Select(g => new KeyValuePair<string, decimal>(g.Key, g.Sum(e => e.Amount)))
                .OrderByDescending(p => p.Value)
                .ToList();
    }
}

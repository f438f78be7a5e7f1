namespace FastShare;

/// <summary>Splits many small files into bundles of about equal size, one request each.</summary>
public static class Batching
{
    private const long BundleBytes = 32L << 20;
    private const int BundleFiles = 1000;

    /// <summary>
    /// At least eight bundles when there are eight files, more when one would pass 32 MB or
    /// 1000 files. Each file goes to the lightest bundle, so the list order holds within each,
    /// and no bundle is ever empty.
    /// </summary>
    public static List<List<T>> IntoBundles<T>(IReadOnlyList<T> items, Func<T, long> size)
    {
        long total = items.Sum(i => Math.Max(0, size(i)));
        int count = (int)Math.Max(Math.Min(8, items.Count),
            Math.Max((total + BundleBytes - 1) / BundleBytes, (items.Count + BundleFiles - 1) / BundleFiles));
        count = Math.Min(count, items.Count);

        var bundles = new List<List<T>>(count);
        var weights = new long[count];
        for (int b = 0; b < count; b++) bundles.Add([]);
        foreach (var item in items)
        {
            // Lightest by bytes, then by files, so an empty bundle always takes the next file.
            int lightest = 0;
            for (int b = 1; b < count; b++)
                if (weights[b] < weights[lightest] || weights[b] == weights[lightest] && bundles[b].Count < bundles[lightest].Count)
                    lightest = b;
            bundles[lightest].Add(item);
            weights[lightest] += Math.Max(0, size(item));
        }
        return bundles;
    }
}

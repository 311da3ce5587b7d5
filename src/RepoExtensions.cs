/*
 * Removes leading items from a list and walks sequences in fixed-size slices. ForEachChunked
 * applies an action to each item by way of ForEachChunk, which re-runs Skip/Take on the query for
 * every slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Repository
{
    public static class RepoExtensions
    {
        public static List<T> TakeOut<T>(this List<T> src, int take)
        {
            var result = src.Take(take).ToList();
            // Removing result.Count rather than take lets take exceed the list: take 5 on 3 items
            // removes all 3.
            src.RemoveRange(0, result.Count);
            return result;
        }

        public static bool TakeOut<T>(this List<T> src, int take, out List<T> portion)
        {
            // Only a null or empty list fails; a short list still succeeds with fewer than take
            // items.
            if (src == null || src.Count < 1)
            {
                portion = null;
                return false;
            }

            portion = src.TakeOut(take);
            return true;
        }

        public static void ForEachChunked<T>(this IEnumerable<T> query, Action<T> doThis, int chunkSize = 100)
        {
            query.ForEachChunk(chunk => chunk.ForEach(t => doThis(t)), chunkSize);
        }

        public static void ForEachChunk<T>(this IEnumerable<T> query, Action<List<T>> doThis, int chunkSize = 100)
        {
            var index = 0;
            // The count is read once, but the query is enumerated again for each chunk: 250 items
            // at 100 give chunks of 100, 100 and 50.
            var count = query.Count();
            while (index < count)
            {
                var chunk = query.Skip(index).Take(chunkSize).ToList();
                // An empty chunk (the source shrank, or chunkSize is 0) would never move index on.
                if (chunk.Count == 0) break;
                doThis(chunk);
                index += chunk.Count;
            }
        }
    }
}

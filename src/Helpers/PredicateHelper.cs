/*
 * Combines a sequence of predicates into one that holds when all of them, or any of them, hold.
 */
namespace TimeTracking.Helpers;

public static class PredicateHelper
{
    public static Predicate<T> And<T>(this IEnumerable<Predicate<T>> predicates)
    {
        // An empty sequence makes And always true and Or always false.
        return item => predicates.All(predicate => predicate(item));
    }

    public static Predicate<T> Or<T>(this IEnumerable<Predicate<T>> predicates)
    {
        return item => predicates.Any(predicate => predicate(item));
    }
}

namespace TimeTracking.Helpers;

public static class PredicateHelper
{
    public static Predicate<T> And<T>(IEnumerable<Predicate<T>> predicates)
    {
        return item => predicates.All(predicate => predicate(item));
    }

    public static Predicate<T> Or<T>(IEnumerable<Predicate<T>> predicates)
    {
        return item => predicates.Any(predicate => predicate(item));
    }
}

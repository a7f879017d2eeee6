/*
 * Each filter keeps classes whose one selector field equals the given value by exact,
 * case-sensitive comparison. Filters chain lazily, and Instantiate creates one instance per
 * remaining class through its parameterless constructor.
 */
using System.Reflection;
using Buildr.Proto.Protocols;
using Saturn.Jobs.Install.CustomActions;

namespace Saturn.Utilities.Extensions
{
    /// <summary>
    /// Filters install action classes by their ProductSelector. An empty value, asked for or set on
    /// the selector, never matches.
    /// </summary>
    public static class ProductSelectorExtensions
    {
        public static IEnumerable<Type> FilterBySlug(this IEnumerable<Type> actions, string slug)
            => actions.Where(a => Matches(Selector(a).Slug, slug));

        public static IEnumerable<Type> FilterBySimulatorSlug(this IEnumerable<Type> actions, string simulatorSlug)
            => actions.Where(a => Matches(Selector(a).SimulatorSlug, simulatorSlug));

        public static IEnumerable<Type> FilterByPlatformSlug(this IEnumerable<Type> actions, string platformSlug)
            => actions.Where(a => Matches(Selector(a).PlatformSlug, platformSlug));

        /// <summary>
        /// A class matches when its Name equals any given name; an empty list matches nothing.
        /// </summary>
        public static IEnumerable<Type> FilterByName(this IEnumerable<Type> actions, IEnumerable<string> names)
            => actions.Where(a => names.Any(n => Matches(Selector(a).Name, n)));

        /// <summary>
        /// Stages compare by value: an unset InstallStage holds Disabled, which RunActions never
        /// asks for, and PreUninstall equals PreInstall.
        /// </summary>
        public static IEnumerable<Type> FilterByInstallStage(this IEnumerable<Type> actions, InstallStage stage)
            => actions.Where(a => Selector(a).InstallStage == stage);

        public static IEnumerable<Type> FilterByUninstallStage(this IEnumerable<Type> actions, InstallStage stage)
            => actions.Where(a => Selector(a).UninstallStage == stage);

        public static List<IInstallAction> Instantiate(this IEnumerable<Type> actions)
            => actions.Select(a => (IInstallAction)Activator.CreateInstance(a)).ToList();

        /// <summary>
        /// Returns null for a class without the attribute; the classes from GetAllInstallActions
        /// all carry one.
        /// </summary>
        private static ProductSelectorAttribute Selector(Type action) => action.GetCustomAttribute<ProductSelectorAttribute>();

        private static bool Matches(string selectorValue, string value)
            => !string.IsNullOrEmpty(selectorValue) && !string.IsNullOrEmpty(value) && selectorValue == value;
    }
}

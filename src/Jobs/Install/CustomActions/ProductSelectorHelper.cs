using System.Reflection;

namespace Saturn.Jobs.Install.CustomActions
{
    public static class ProductSelectorHelper
    {
        /// <summary>
        /// Every install action class of this assembly that carries a ProductSelector.
        /// </summary>
        public static IEnumerable<Type> GetAllInstallActions()
        {
            return typeof(ProductSelectorHelper).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IInstallAction).IsAssignableFrom(t))
                .Where(t => t.GetCustomAttribute<ProductSelectorAttribute>() != null);
        }
    }
}

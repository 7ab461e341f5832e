/*
 * Convenience queries over a component tree: task detection, the tasks in its pre-order flat view,
 * and a task's implementation type.
 */
namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

public static class ProductComponentExtensions
{
    public static bool IsServiceTask(this ProductComponent component) => component is IProductServiceTask;

    public static IEnumerable<ProductComponent> GetServiceTasks(this ProductComponent component) =>
        component.Components.Where(x => x.IsServiceTask());

    /// <summary>
    /// Returns null for non-task components and for tasks declared without an implementation type.
    /// </summary>
    public static Type? GetImplementation(this ProductComponent component)
    {
        if (component is not IProductServiceTask serviceTask)
        {
            return null;
        }

        return serviceTask.Implementation;
    }

}

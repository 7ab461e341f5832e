/*
 * Builds a tree of named configuration components and works out which JSON file and section holds
 * each component's options and state types. A component's constructor finds its public
 * child-component properties by reflection and adds them, and each add sets the child's Parent, so
 * the tree is complete once the top object is built. File names come from the top-most ancestor's
 * Id, and section names come from the ancestor Ids below it. Storage items therefore depend on
 * where the component sits in the tree, and BasePath comes from the root above the top parent
 * unless it is set locally. Generic subclasses layer options, state and an implementation type on
 * top.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Reflection;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

/// <summary>
/// Adds one options storage item per component, stored in '&lt;top id&gt;.settings.json' under a
/// section built from ancestor Ids, TOptionsSectionPrefix and the component's own Id.
/// </summary>
public class ProductComponent<TOptions> : ProductComponent where TOptions : ComponentOptionsBase, new()
{
    public string TOptionsSectionPrefix { get; init; } = string.Empty;

    public string TOptionsFileNameSuffix { get; init; } = "settings";

    public ProductComponent(string id) : base(id)
    {
    }

    protected override IList<ProductComponentConfigurationStorageItem> GetStorageItems()
    {
        var storageList = new List<ProductComponentConfigurationStorageItem>(base.GetStorageItems());

        // NoComponentOptions opts out, so only the inherited items are returned, and the
        // non-generic base contributes none.
        if (typeof(TOptions) == typeof(NoComponentOptions))
        {
            return storageList;
        }

        var optionsStorageItem = new ProductComponentConfigurationStorageItem(
            typeof(TOptions),
            GetConfigurationStorageFileFullPath(GetConfigurationStorageFileName(TOptionsFileNameSuffix)),
            GetSectionPrefix(typeof(TOptions).Name, TOptionsSectionPrefix));

        storageList.Add(optionsStorageItem);

        return storageList;
    }
}

/// <summary>
/// Appends a state item after the options item. For example, delete-queue-producer-task under
/// file-delete-service stores its state in 'file-delete-service.state.json', section
/// 'state.delete-queue-producer-task'.
/// </summary>
public class ProductComponent<TOptions, TState> : ProductComponent<TOptions>
    where TOptions : ComponentOptionsBase, new()
    where TState : ComponentStateBase
{
    public string TStateSectionPrefix { get; init; } = "state";

    public string TStateFileNameSuffix { get; init; } = "state";

    public ProductComponent(string id) : base(id)
    {
    }

    protected override IList<ProductComponentConfigurationStorageItem> GetStorageItems() =>
        new List<ProductComponentConfigurationStorageItem>(base.GetStorageItems())
        {
            new(
                typeof(TState),
                GetConfigurationStorageFileFullPath(GetConfigurationStorageFileName(TStateFileNameSuffix)),
                GetSectionPrefix(typeof(TState).Name, TStateSectionPrefix))
        };
}

public class ProductServiceTask<TOptions> : ProductComponent<TOptions>, IProductServiceTask
    where TOptions : ServiceTaskOptionsBase, new()
{
    /// <summary>
    /// A task with options only carries no implementation type, so GetImplementation returns null
    /// for it.
    /// </summary>
    public Type? Implementation => null;

    public ProductServiceTask(string id) : base(id)
    {
    }
}

public class ProductServiceTask<TOptions, TState> : ProductComponent<TOptions, TState>, IProductServiceTask
    where TOptions : ServiceTaskOptionsBase, new()
    where TState : ComponentStateBase
{
    /// <summary>
    /// Stays null here; only the three-parameter subclass assigns it, after the base constructors
    /// have run.
    /// </summary>
    protected Type? _implementation;

    public Type? Implementation => _implementation;

    public ProductServiceTask(string id) : base(id)
    {
    }
}

public class ProductServiceTask<TOptions, TState, TImpl> : ProductServiceTask<TOptions, TState>
    where TOptions : ServiceTaskOptionsBase, new()
    where TState : ComponentStateBase
    where TImpl : IServiceTask
{
    public ProductServiceTask(string id) : base(id)
    {
        _implementation = typeof(TImpl);
    }
}

public class ProductComponent : KeyedCollection<string, ProductComponent>
{
    public const string HierarchyRoot = "";

    protected ProductComponent? Parent { get; set; }

    /// <summary>
    /// Walks up the parents to the last ancestor whose Id is not the empty root Id; a component
    /// with no such ancestor is its own top parent.
    /// </summary>
    public ProductComponent TopParent => GetHierarchy().LastOrDefault() ?? this;

    private readonly string? _basePath;

    /// <summary>
    /// Resolved on every read. A locally given path wins; otherwise the path of the root above the
    /// top parent is used, and if neither exists the read throws.
    /// </summary>
    public string BasePath =>
        _basePath ??
        TopParent.Parent?.BasePath ??
        throw new ArgumentNullException(nameof(BasePath), $"Base path is not set anywhere in hierarchy.");

    public string Id { get; }

    public IEnumerable<ProductComponent> Components => GetFlatView();

    /// <summary>
    /// Collects the storage items of this component and every descendant in pre-order, with
    /// duplicates dropped by Distinct using the item type's equality.
    /// </summary>
    public IReadOnlyList<ProductComponentConfigurationStorageItem> ConfigurationStorage =>
        Components.SelectMany(x => x.GetStorageItems()).Distinct().ToImmutableList();

    public bool ContainsServiceTasks => Components.Any(x => x is IProductServiceTask);

    public ProductComponent(string id, string? basePath = null)
    {
        Id = id;
        _basePath = basePath;

        // Auto-property initializers of the derived type run before this base constructor, so the
        // getters already return the child instances. DeclaredOnly limits the scan to properties
        // declared on the concrete runtime type, and Distinct keeps one instance exposed by two
        // properties.
        var configComponents = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Where(x => typeof(ProductComponent).IsAssignableFrom(x.PropertyType) && x.CanRead)
            .Select(x => x.GetGetMethod()?.Invoke(this, Array.Empty<object>()))
            .Where(x => x != null)
            .Cast<ProductComponent>()
            .Distinct()
            .ToList();

        foreach (var component in configComponents)
        {
            // Add goes through InsertItem, which sets the child's Parent; a second child with the
            // same Id makes the keyed collection throw.
            Add(component);
        }
    }

    /// <summary>
    /// Lets a component be passed wherever its Id string is expected.
    /// </summary>
    public static implicit operator string(ProductComponent component) => component.Id;

    protected virtual IList<ProductComponentConfigurationStorageItem> GetStorageItems()
    {
        return new List<ProductComponentConfigurationStorageItem>();
    }

    /// <summary>
    /// For example, top parent 'dlp-service' with type 'state' gives 'dlp-service.state.json', so
    /// all tasks under one top parent share a file.
    /// </summary>
    protected string GetConfigurationStorageFileName(string type) => TopParent.Id + (type.HasValue() ? $".{type}" : "") + ".json";

    protected string GetConfigurationStorageFileFullPath(string fileName) => Path.Combine(BasePath, fileName);

    protected string GetSectionPrefix(string str, string prefix = "")
    {
        // Ancestors are listed top first and the top parent is skipped because its Id is already
        // in the file name. A direct child of the top parent with prefix 'state' therefore gets
        // 'state.<own id>'.
        var sections = GetHierarchy().Reverse().Skip(1).Select(x => x.Id).ToList();

        if (prefix.HasValue())
        {
            sections.Add(prefix);
        }

        sections.Add(Id);

        return string.Join(".", sections);
    }

    /// <summary>
    /// Pre-order traversal visits the node first, then each child subtree. The root with the empty
    /// Id is left out, but its children are still visited.
    /// </summary>
    protected IEnumerable<ProductComponent> GetFlatView()
    {
        if (Id != HierarchyRoot)
        {
            yield return this;
        }

        foreach (var item in this)
        {
            foreach (var p in item.GetFlatView())
            {
                yield return p;
            }
        }
    }

    private IEnumerable<ProductComponent> GetHierarchy()
    {
        ProductComponent? node = Parent;

        while (node != null && node.Id != HierarchyRoot)
        {
            yield return node;
            node = node.Parent;
        }
    }

    protected override string GetKeyForItem(ProductComponent item) => item.Id;

    protected override void InsertItem(int index, ProductComponent item)
    {
        base.InsertItem(index, item);
        // Parent is set after the base insert, so a rejected duplicate key leaves the item's
        // Parent unchanged.
        item.Parent = this;
    }
}

// Stand-in for Microsoft.Maui (core interfaces, mappers) and Microsoft.Maui.Handlers: handlers are
// created by the host, which plays the renderer: SetVirtualView creates and connects the platform view
// and applies the mapper's entries, as MAUI does when a view is shown.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;

namespace Microsoft.Maui
{
    public interface IView
    {
    }

    public interface IActivationState
    {
    }

    public interface IApplication
    {
        Controls.Window CreateWindow(IActivationState activationState);
    }

    public interface IWindow
    {
        void Created();
        void Activated();
    }

    public interface IViewHandler
    {
        object PlatformView { get; }
        void SetVirtualView(IView view);
    }

    public interface IPropertyMapper
    {
    }

    public interface IPropertyMapper<out TVirtualView, out THandler> : IPropertyMapper
    {
        void Add(string key, Action<THandler, TVirtualView> action);
    }

    public class PropertyMapper : IPropertyMapper
    {
        internal readonly Dictionary<string, Action<object, object>> Mappings = new();
        internal readonly PropertyMapper Parent;

        public PropertyMapper(PropertyMapper parent = null) => Parent = parent;

        /// <summary>
        /// Runs all parent entries and then all of its own, so a key present in both runs twice,
        /// parent first; in MAUI the child's action for a key replaces the parent's.
        /// </summary>
        internal void UpdateProperties(object handler, object view)
        {
            Parent?.UpdateProperties(handler, view);
            foreach (var mapping in Mappings.Values.ToList())
                mapping(handler, view);
        }
    }

    public class PropertyMapper<TVirtualView, THandler> : PropertyMapper, IPropertyMapper<TVirtualView, THandler>
    {
        public PropertyMapper(PropertyMapper parent = null) : base(parent)
        {
        }

        public void Add(string key, Action<THandler, TVirtualView> action) =>
            Mappings[key] = (h, v) => action((THandler)h, (TVirtualView)v);
    }

    public class CommandMapper
    {
        /// <summary>
        /// The parent is dropped and no commands can be added or run, unlike MAUI's CommandMapper,
        /// which keeps commands and falls back to its parent.
        /// </summary>
        public CommandMapper(CommandMapper parent = null)
        {
        }
    }

    public class CommandMapper<TVirtualView, THandler> : CommandMapper
    {
        public CommandMapper(CommandMapper parent = null) : base(parent)
        {
        }
    }

    public interface IMauiHandlersCollection
    {
        IMauiHandlersCollection AddHandler<TType, TTypeRender>() where TType : IView where TTypeRender : IViewHandler;
    }

    public interface IMauiHandlersFactory
    {
        IViewHandler GetHandler(Type type);
    }

    class MauiHandlersCollection : IMauiHandlersCollection, IMauiHandlersFactory
    {
        readonly Dictionary<Type, Type> _handlers = new();
        internal IServiceProvider Services;

        public IMauiHandlersCollection AddHandler<TType, TTypeRender>() where TType : IView where TTypeRender : IViewHandler
        {
            _handlers[typeof(TType)] = typeof(TTypeRender);
            return this;
        }

        /// <summary>
        /// Only a handler registered for the exact type is found; MAUI also resolves one registered
        /// for a base type.
        /// </summary>
        public IViewHandler GetHandler(Type type) =>
            _handlers.TryGetValue(type, out var handler)
                ? (IViewHandler)ActivatorUtilities.CreateInstance(Services, handler)
                : null;
    }
}

namespace Microsoft.Maui.Handlers
{
    public abstract class ViewHandler
    {
        public static readonly PropertyMapper ViewMapper = new();
        public static readonly CommandMapper ViewCommandMapper = new();
    }

    public abstract class ViewHandler<TVirtualView, TPlatformView> : ViewHandler, IViewHandler
        where TVirtualView : class, IView where TPlatformView : class
    {
        readonly PropertyMapper _mapper;

        protected ViewHandler(IPropertyMapper mapper, CommandMapper commandMapper = null) => _mapper = mapper as PropertyMapper;

        public TVirtualView VirtualView { get; private set; }

        public TPlatformView PlatformView { get; private set; }

        object IViewHandler.PlatformView => PlatformView;

        public Android.Content.Context Context => ApplicationModel.Platform.AppContext;

        public virtual void SetVirtualView(IView view)
        {
            VirtualView = (TVirtualView)view;
            if (PlatformView == null)
            {
                PlatformView = CreatePlatformView();
                ConnectHandler(PlatformView);
            }

            _mapper?.UpdateProperties(this, view);
        }

        protected abstract TPlatformView CreatePlatformView();

        protected virtual void ConnectHandler(TPlatformView platformView)
        {
        }

        protected virtual void DisconnectHandler(TPlatformView platformView)
        {
        }
    }

    public class SwipeViewHandler : ViewHandler<Controls.SwipeView, Android.Views.View>
    {
        public static IPropertyMapper<Controls.SwipeView, SwipeViewHandler> Mapper =
            new PropertyMapper<Controls.SwipeView, SwipeViewHandler>(ViewMapper);

        public SwipeViewHandler() : base(Mapper)
        {
        }

        protected override Android.Views.View CreatePlatformView() => new(Context);
    }
}

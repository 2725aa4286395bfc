// Stand-in for QFramework's architecture core (Architecture<T>, IArchitecture, systems, models,
// utilities, commands, controllers): a real type-keyed container with QFramework's init order.
using System;
using System.Collections.Generic;

namespace QFramework
{
    public interface IArchitecture
    {
        void RegisterSystem<TSystem>(TSystem system) where TSystem : ISystem;
        void RegisterModel<TModel>(TModel model) where TModel : IModel;
        void RegisterUtility<TUtility>(TUtility utility) where TUtility : IUtility;
        TSystem GetSystem<TSystem>() where TSystem : class, ISystem;
        TModel GetModel<TModel>() where TModel : class, IModel;
        TUtility GetUtility<TUtility>() where TUtility : class, IUtility;
        void SendCommand<TCommand>(TCommand command) where TCommand : ICommand;
        void SendEvent<TEvent>() where TEvent : new();
        void SendEvent<TEvent>(TEvent e);
        IUnRegister RegisterEvent<TEvent>(Action<TEvent> onEvent);
        void UnRegisterEvent<TEvent>(Action<TEvent> onEvent);
        void Deinit();
    }

    public abstract class Architecture<T> : IArchitecture where T : Architecture<T>, new()
    {
        private static T mArchitecture;
        private bool mInited;
        // Registration order is kept: models, then systems, are initialised in it.
        private readonly Dictionary<Type, object> mContainer = new Dictionary<Type, object>();
        private readonly List<object> mOrder = new List<object>();
        private readonly TypeEventSystem mTypeEventSystem = new TypeEventSystem();

        public static IArchitecture Interface
        {
            get
            {
                if (mArchitecture == null) MakeSureArchitecture();
                return mArchitecture;
            }
        }

        public static void InitArchitecture()
        {
            if (mArchitecture == null) MakeSureArchitecture();
        }

        private static void MakeSureArchitecture()
        {
            // The instance is published first, so Interface inside Init/OnInit returns it.
            mArchitecture = new T();
            mArchitecture.Init();
            mArchitecture.InitAll<IModel>();
            mArchitecture.InitAll<ISystem>();
            mArchitecture.mInited = true;
        }

        private void InitAll<TKind>() where TKind : class, ICanInit
        {
            // Index loop: anything registered while initialising is appended and initialised too.
            for (var i = 0; i < mOrder.Count; i++)
            {
                if (mOrder[i] is TKind item && !item.Initialized)
                {
                    item.Init();
                    item.Initialized = true;
                }
            }
        }

        protected abstract void Init();

        // Tears the architecture down: systems then models get OnDeinit, and the static instance
        // is cleared so the next Interface call builds a fresh one.
        public void Deinit()
        {
            var items = mOrder.ToArray();
            foreach (var item in items)
                if (item is ISystem system && system.Initialized) { system.Initialized = false; system.Deinit(); }
            foreach (var item in items)
                if (item is IModel model && model.Initialized) { model.Initialized = false; model.Deinit(); }
            mContainer.Clear();
            mOrder.Clear();
            mTypeEventSystem.Clear();
            mInited = false;
            if (ReferenceEquals(mArchitecture, this)) mArchitecture = null;
        }

        private void Put(Type key, object instance)
        {
            if (mContainer.TryGetValue(key, out var old))
            {
                var index = mOrder.IndexOf(old);
                if (index >= 0) mOrder[index] = instance; else mOrder.Add(instance);
            }
            else
            {
                mOrder.Add(instance);
            }
            mContainer[key] = instance;
        }

        private TItem Get<TItem>() where TItem : class
        {
            return mContainer.TryGetValue(typeof(TItem), out var instance) ? instance as TItem : null;
        }

        public void RegisterSystem<TSystem>(TSystem system) where TSystem : ISystem
        {
            system.SetArchitecture(this);
            Put(typeof(TSystem), system);
            if (mInited)
            {
                system.Init();
                system.Initialized = true;
            }
        }

        public void RegisterModel<TModel>(TModel model) where TModel : IModel
        {
            model.SetArchitecture(this);
            Put(typeof(TModel), model);
            if (mInited)
            {
                model.Init();
                model.Initialized = true;
            }
        }

        public void RegisterUtility<TUtility>(TUtility utility) where TUtility : IUtility
        {
            Put(typeof(TUtility), utility);
        }

        public TSystem GetSystem<TSystem>() where TSystem : class, ISystem => Get<TSystem>();

        public TModel GetModel<TModel>() where TModel : class, IModel => Get<TModel>();

        public TUtility GetUtility<TUtility>() where TUtility : class, IUtility => Get<TUtility>();

        public void SendCommand<TCommand>(TCommand command) where TCommand : ICommand
        {
            command.SetArchitecture(this);
            command.Execute();
        }

        public void SendEvent<TEvent>() where TEvent : new() => mTypeEventSystem.Send<TEvent>();

        public void SendEvent<TEvent>(TEvent e) => mTypeEventSystem.Send(e);

        public IUnRegister RegisterEvent<TEvent>(Action<TEvent> onEvent) => mTypeEventSystem.Register(onEvent);

        public void UnRegisterEvent<TEvent>(Action<TEvent> onEvent) => mTypeEventSystem.UnRegister(onEvent);
    }

    public interface IBelongToArchitecture
    {
        IArchitecture GetArchitecture();
    }

    public interface ICanSetArchitecture
    {
        void SetArchitecture(IArchitecture architecture);
    }

    public interface ICanInit
    {
        bool Initialized { get; set; }
        void Init();
        void Deinit();
    }

    public interface ISystem : IBelongToArchitecture, ICanSetArchitecture, ICanGetModel, ICanGetUtility,
        ICanRegisterEvent, ICanSendEvent, ICanGetSystem, ICanInit
    {
    }

    public interface IModel : IBelongToArchitecture, ICanSetArchitecture, ICanGetUtility, ICanSendEvent, ICanInit
    {
    }

    public interface IUtility
    {
    }

    public interface ICommand : IBelongToArchitecture, ICanSetArchitecture, ICanGetSystem, ICanGetModel,
        ICanGetUtility, ICanSendEvent, ICanSendCommand, ICanSendQuery
    {
        void Execute();
    }

    public interface IController : IBelongToArchitecture, ICanSendCommand, ICanGetSystem, ICanGetModel,
        ICanRegisterEvent, ICanSendQuery, ICanGetUtility
    {
    }

    public abstract class AbstractSystem : ISystem
    {
        private IArchitecture mArchitecture;

        public IArchitecture GetArchitecture() => mArchitecture;
        void ICanSetArchitecture.SetArchitecture(IArchitecture architecture) => mArchitecture = architecture;

        bool ICanInit.Initialized { get; set; }
        void ICanInit.Init() => OnInit();
        void ICanInit.Deinit() => OnDeinit();

        protected virtual void OnDeinit()
        {
        }

        protected abstract void OnInit();
    }

    public abstract class AbstractModel : IModel
    {
        private IArchitecture mArchitecture;

        public IArchitecture GetArchitecture() => mArchitecture;
        void ICanSetArchitecture.SetArchitecture(IArchitecture architecture) => mArchitecture = architecture;

        bool ICanInit.Initialized { get; set; }
        void ICanInit.Init() => OnInit();
        void ICanInit.Deinit() => OnDeinit();

        protected virtual void OnDeinit()
        {
        }

        protected abstract void OnInit();
    }

    public abstract class AbstractCommand : ICommand
    {
        private IArchitecture mArchitecture;

        public IArchitecture GetArchitecture() => mArchitecture;
        void ICanSetArchitecture.SetArchitecture(IArchitecture architecture) => mArchitecture = architecture;

        void ICommand.Execute() => OnExecute();

        protected abstract void OnExecute();
    }
}

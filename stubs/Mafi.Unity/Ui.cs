// Stand-in for the game's UI toolkit, inspectors and popups, for running the mod here. Components keep
// their state; observers run on each RenderUpdate of the tree that holds them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Products;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace Mafi.Unity.UiToolkit.Component
{
    public class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();
        private readonly List<Action> m_updaters = new List<Action>();

        public IReadOnlyList<UiComponent> Children => m_children;
        public bool IsVisible { get; private set; } = true;
        public bool IsWrapping { get; private set; }

        public void Add(UiComponent child)
        {
            m_children.Add(child);
        }

        public void Clear()
        {
            m_children.Clear();
        }

        public void Visible(bool isVisible)
        {
            IsVisible = isVisible;
        }

        public void FlexBasis(Mafi.Percent basis)
        {
        }

        public void AlignItemsStretch()
        {
        }

        public void Wrap(bool wrap)
        {
            IsWrapping = wrap;
        }

        /// <summary>Sets this component's visibility from the function each time the owner updates.</summary>
        public void ObserveVisible(UiComponent owner, Func<bool> isVisible)
        {
            owner.AddUpdater(() => Visible(isVisible()));
        }

        public Observer<T> Observe<T>(Func<T> value) => new Observer<T>(this, value);

        internal void AddUpdater(Action updater)
        {
            m_updaters.Add(updater);
        }

        /// <summary>Runs the observers of this component and then of its children.</summary>
        public void RenderUpdate()
        {
            foreach (Action updater in m_updaters)
            {
                updater();
            }
            foreach (UiComponent child in m_children)
            {
                child.RenderUpdate();
            }
        }
    }

    public class Observer<T1>
    {
        private readonly UiComponent m_owner;
        private readonly Func<T1> m_value;

        internal Observer(UiComponent owner, Func<T1> value)
        {
            m_owner = owner;
            m_value = value;
        }

        public Observer<T1, T2> Observe<T2>(Func<T2> value) => new Observer<T1, T2>(m_owner, m_value, value);
    }

    /// <summary>Calls its action with the observed values on the first update and whenever one of them changes.</summary>
    public class Observer<T1, T2>
    {
        private readonly UiComponent m_owner;
        private readonly Func<T1> m_value1;
        private readonly Func<T2> m_value2;

        internal Observer(UiComponent owner, Func<T1> value1, Func<T2> value2)
        {
            m_owner = owner;
            m_value1 = value1;
            m_value2 = value2;
        }

        public void Do(Action<T1, T2> action)
        {
            bool hasRun = false;
            T1 last1 = default;
            T2 last2 = default;
            m_owner.AddUpdater(() =>
            {
                T1 value1 = m_value1();
                T2 value2 = m_value2();
                if (hasRun && EqualityComparer<T1>.Default.Equals(value1, last1) && EqualityComparer<T2>.Default.Equals(value2, last2))
                {
                    return;
                }
                hasRun = true;
                last1 = value1;
                last2 = value2;
                action(value1, value2);
            });
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public class Row : UiComponent
    {
    }

    public class Panel : UiComponent
    {
    }

    public class ButtonIconText : UiComponent
    {
        private Action m_onClick;

        public string IconAssetPath { get; }
        public bool IsSelected { get; internal set; }

        public ButtonIconText(string iconAssetPath, LocStrFormatted text)
        {
            IconAssetPath = iconAssetPath;
        }

        public ButtonIconText OnClick(Action onClick, bool playClickSound)
        {
            m_onClick = onClick;
            return this;
        }

        /// <summary>The player clicks the button.</summary>
        public void Click()
        {
            m_onClick?.Invoke();
        }
    }

    public static class ButtonExtensions
    {
        public static T Toggleable<T>(this T button, bool isToggleable) where T : ButtonIconText
        {
            return button;
        }

        /// <summary>Shows the button as selected while the function says so.</summary>
        public static T ObserveSelected<T>(this T button, Func<bool> isSelected) where T : ButtonIconText
        {
            button.AddUpdater(() => button.IsSelected = isSelected());
            return button;
        }
    }

    public static class TooltipExtensions
    {
        public static T Tooltip<T>(this T component, LocStrFormatted text, bool isRichText, bool alignLeft, bool isWide) where T : UiComponent
        {
            return component;
        }
    }

    /// <summary>A slider in steps; the player's moves are reported to the listener.</summary>
    public class BufferSlider : UiComponent
    {
        private Action<int> m_onValueChanged;

        public int Step { get; private set; }
        public Mafi.Quantity Max { get; private set; }

        public BufferSlider ProductIcon(string iconPath)
        {
            return this;
        }

        public BufferSlider OnValueChanged(Action<int> onValueChanged)
        {
            m_onValueChanged = onValueChanged;
            return this;
        }

        public void Value(int step, Mafi.Quantity max)
        {
            Step = step;
            Max = max;
        }

        /// <summary>The player moves the slider to a step.</summary>
        public void MoveTo(int step)
        {
            Step = step;
            m_onValueChanged?.Invoke(step);
        }
    }

    /// <summary>A product buffer bar with a target slider.</summary>
    public class BufferWithSlider : UiComponent
    {
        public int Quantity { get; private set; }
        public int Capacity { get; private set; }

        public BufferWithSlider(bool updateBufferContentsWhenChanged, bool displayCaption)
        {
        }

        public void ProductName(LocStrFormatted name, string iconPath)
        {
        }

        public BufferSlider AddFertilityTargetSlider()
        {
            var slider = new BufferSlider();
            Add(slider);
            return slider;
        }

        public void Values(int quantity, int capacity)
        {
            Quantity = quantity;
            Capacity = capacity;
        }
    }

    public class TabContainer : UiComponent
    {
        private readonly List<(LocStrFormatted Title, string IconAssetPath)> m_tabs = new List<(LocStrFormatted, string)>();

        public IReadOnlyList<(LocStrFormatted Title, string IconAssetPath)> Tabs => m_tabs;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TabContainer AddTab(UiComponent content, LocStrFormatted title, string iconAssetPath)
        {
            m_tabs.Add((title, iconAssetPath));
            Add(content);
            return this;
        }
    }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    /// <summary>An inspector opened on one entity at a time.</summary>
    public abstract class BaseInspector<T> : UiComponent where T : class, IEntity
    {
        public T Entity { get; private set; }
        public UiComponent TopRightButtons { get; } = new UiComponent();
        public UiComponent MainBody { get; } = new UiComponent();

        protected BaseInspector()
        {
            Add(TopRightButtons);
            Add(MainBody);
        }

        public void Open(T entity)
        {
            Entity = entity;
        }

        public Panel AddPanel(UiComponent content)
        {
            var panel = new Panel();
            panel.Add(content);
            MainBody.Add(panel);
            return panel;
        }
    }
}

namespace Mafi.Unity.Ui.Inspectors
{
    using Mafi.Unity.Ui.Library.Inspectors;

    public class FarmInspector : BaseInspector<Farm>
    {
        public FarmInspector()
        {
        }
    }
}

namespace Mafi.Unity.Ui.Vehicles
{
    /// <summary>The vehicles window: one tab for each fuel that the vehicles burn, with the fuel's name and icon.</summary>
    public class VehiclesWindow : UiComponent
    {
        public TabContainer FuelTabs { get; } = new TabContainer();

        public VehiclesWindow(IEnumerable<DrivingEntityProto> vehicles)
        {
            var fuels = new List<ProductProto>();
            foreach (DrivingEntityProto vehicle in vehicles)
            {
                if (vehicle.FuelTankProto.HasValue && !fuels.Contains(vehicle.FuelTankProto.Value.Product))
                {
                    fuels.Add(vehicle.FuelTankProto.Value.Product);
                }
            }
            foreach (ProductProto fuel in fuels)
            {
                FuelTabs.AddTab(new Panel(), new LocStrFormatted(fuel.Strings.Name), fuel.IconPath);
            }
            Add(FuelTabs);
        }
    }
}

namespace Mafi.Unity.Ui.ProtoPopups
{
    /// <summary>The popup that describes a proto; for an excavator it lists the trucks that it can load.</summary>
    public class ProtoPopup : UiComponent
    {
        private readonly Row m_supportedTrucks = new Row();

        public ProtoPopup()
        {
            Add(m_supportedTrucks);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSupportedTrucks(IEnumerable<TruckProto> trucks)
        {
            m_supportedTrucks.Clear();
            foreach (TruckProto truck in trucks)
            {
                m_supportedTrucks.Add(new ButtonIconText(truck.IconPath, new LocStrFormatted(truck.Strings.Name)));
            }
        }
    }
}

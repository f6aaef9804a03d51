// Stand-in for the Blend interactivity assemblies (not served by NuGet): triggers attached to an
// element that run their actions when one of its events is raised. Triggers and actions are
// Freezables held in the element's property, so bindings in them (ElementName) resolve in its
// name scope.
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactivity", "System.Windows.Interactivity")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactions", "Microsoft.Expression.Interactivity.Core")]

namespace System.Windows.Interactivity
{
    public static class Interaction
    {
        private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
            "ShadowTriggers", typeof(TriggerCollection), typeof(Interaction));

        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection();
                obj.SetValue(TriggersProperty, triggers);
                ((INotifyCollectionChanged)triggers).CollectionChanged += (s, e) =>
                {
                    // Only added triggers are handled, so a removed trigger stays hooked to its
                    // event, whereas the Blend trigger collection detaches removed items.
                    foreach (TriggerBase trigger in e.NewItems ?? new TriggerBase[0]) trigger.Attach(obj);
                };
            }
            return triggers;
        }
    }

    public class TriggerCollection : FreezableCollection<TriggerBase>
    {
        protected override Freezable CreateInstanceCore() { return new TriggerCollection(); }
    }

    public class TriggerActionCollection : FreezableCollection<TriggerAction>
    {
        protected override Freezable CreateInstanceCore() { return new TriggerActionCollection(); }
    }

    [ContentProperty("Actions")]
    public abstract class TriggerBase : Animatable
    {
        private static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
            "Actions", typeof(TriggerActionCollection), typeof(TriggerBase));

        protected DependencyObject AssociatedObject { get; private set; }

        protected TriggerBase()
        {
            SetValue(ActionsProperty, new TriggerActionCollection());
        }

        public TriggerActionCollection Actions => (TriggerActionCollection)GetValue(ActionsProperty);

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        protected abstract void OnAttached();

        protected void InvokeActions(object parameter)
        {
            foreach (TriggerAction action in Actions) action.Invoke(parameter);
        }
    }

    public abstract class TriggerAction : Animatable
    {
        protected internal abstract void Invoke(object parameter);
    }

    /// <summary>Runs its actions when the element raises the event named EventName.</summary>
    public class EventTrigger : TriggerBase
    {
        private string eventName;

        public string EventName
        {
            get { return eventName; }
            set { eventName = value; OnAttached(); }
        }

        protected override void OnAttached()
        {
            // With no EventName, nothing is hooked up, unlike Blend's EventTrigger, whose event
            // name defaults to Loaded.
            if (AssociatedObject == null || eventName == null) return;
            EventInfo eventInfo = AssociatedObject.GetType().GetEvent(eventName);
            eventInfo.AddEventHandler(AssociatedObject, Delegate.CreateDelegate(eventInfo.EventHandlerType, this,
                typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)));
        }

        private void OnEvent(object sender, EventArgs e)
        {
            InvokeActions(e);
        }

        protected override Freezable CreateInstanceCore() { return new EventTrigger(); }
    }
}

namespace Microsoft.Expression.Interactivity.Core
{
    using System.Windows.Interactivity;

    /// <summary>Sets a property of TargetObject to Value, converted to the property's type.</summary>
    public class ChangePropertyAction : TriggerAction
    {
        public static readonly DependencyProperty TargetObjectProperty = DependencyProperty.Register(
            nameof(TargetObject), typeof(object), typeof(ChangePropertyAction));

        public object TargetObject
        {
            get { return GetValue(TargetObjectProperty); }
            set { SetValue(TargetObjectProperty, value); }
        }

        /// <summary>
        /// PropertyName and Value are plain properties, so bindings cannot target them, unlike
        /// Blend's ChangePropertyAction, where they are dependency properties.
        /// </summary>
        public string PropertyName { get; set; }
        public object Value { get; set; }

        protected internal override void Invoke(object parameter)
        {
            PropertyInfo property = TargetObject?.GetType().GetProperty(PropertyName);
            if (property == null) return;
            object value = Value;
            if (value != null && !property.PropertyType.IsInstanceOfType(value))
            {
                value = TypeDescriptor.GetConverter(property.PropertyType).ConvertFrom(value);
            }
            property.SetValue(TargetObject, value);
        }

        protected override Freezable CreateInstanceCore() { return new ChangePropertyAction(); }
    }
}

// Stand-in for VeriStand's assembly NationalInstruments.VeriStand.SystemStorage: the system definition
// node tree (nodes, typed named properties, visitor dispatch, look-ups) that the compiler reads and
// writes. Written from what src/ calls; not VeriStand's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.VeriStand.SystemStorage
{
    public enum NodeType { Node, Channel, Alias, WAVEFORM }

    public enum PropertyContent { NUMERIC, STRING, BOOLEAN, CONNECTED, DataSource }

    public enum WaveformTypeDataType { Voltage, Double }

    public interface IInspectorResult
    {
        object Result();
    }

    public interface IVisitorWithInspection
    {
        IInspectorResult Visit(BaseNodeType element);
        IInspectorResult Visit(ChannelType element);
        IInspectorResult Visit(SectionType element);
        IInspectorResult Visit(AliasType element);
        IInspectorResult Visit(TargetType element);
        IInspectorResult Visit(RootType element);
        IInspectorResult Visit(TargetSectionsType element);
        IInspectorResult Visit(ParameterType element);
    }

    public class BaseNodeType
    {
        private readonly List<BaseNodeType> m_children = new List<BaseNodeType>();
        private readonly Dictionary<string, KeyValuePair<PropertyContent, object>> m_properties =
            new Dictionary<string, KeyValuePair<PropertyContent, object>>();

        public string Name { get; set; }

        public string TypeGUID { get; set; } = string.Empty;

        internal BaseNodeType Parent { get; private set; }

        public string NodePath
        {
            get { return Parent == null ? Name : Parent.NodePath + "/" + Name; }
        }

        /// <summary>Adds a child node, makes this node its parent and returns it.</summary>
        public T AddChild<T>(T child) where T : BaseNodeType
        {
            child.Parent = this;
            m_children.Add(child);
            return child;
        }

        public virtual NodeType GetNodeType()
        {
            return NodeType.Node;
        }

        public virtual IInspectorResult Accept(IVisitorWithInspection visitor)
        {
            return visitor.Visit(this);
        }

        public BaseNodeType[] GetNodeChildren()
        {
            return m_children.ToArray();
        }

        public IEnumerator<BaseNodeType> ChildOnlyEnumerator
        {
            get { return ((IEnumerable<BaseNodeType>)GetNodeChildren()).GetEnumerator(); }
        }

        protected T[] ChildrenOfType<T>() where T : BaseNodeType
        {
            T[] children = m_children.OfType<T>().ToArray();
            return children.Length == 0 ? null : children;
        }

        internal IEnumerable<BaseNodeType> Preorder()
        {
            yield return this;
            foreach (BaseNodeType child in m_children)
            {
                foreach (BaseNodeType node in child.Preorder())
                {
                    yield return node;
                }
            }
        }

        internal bool IsAtOrBelow(BaseNodeType ancestor)
        {
            for (BaseNodeType node = this; node != null; node = node.Parent)
            {
                if (node == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasGUID(BaseNodeType node, string guid)
        {
            return string.Equals(node.TypeGUID, guid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Every match in the subtree when recursive, else the matches among the direct children.</summary>
        public BaseNodeType[] FindNodeMatchGUID(string guid, bool recursive)
        {
            return (recursive ? Preorder().Skip(1) : m_children).Where(node => HasGUID(node, guid)).ToArray();
        }

        /// <summary>The first match below this node, or null.</summary>
        public BaseNodeType FindNodeMatchGUID(string guid)
        {
            return Preorder().Skip(1).FirstOrDefault(node => HasGUID(node, guid));
        }

        public bool FindGUIDUp(string guid, out BaseNodeType node)
        {
            node = Parent;
            while (node != null && !HasGUID(node, guid))
            {
                node = node.Parent;
            }
            return node != null;
        }

        public bool FindNode(string[] names, out BaseNodeType node)
        {
            node = this;
            foreach (string name in names)
            {
                node = node?.m_children.FirstOrDefault(child => child.Name == name);
            }
            return node != null;
        }

        public bool IsReferenceSameObject(BaseNodeType other)
        {
            return ReferenceEquals(this, other);
        }

        #region Properties

        private void SetProperty(string name, PropertyContent content, object value)
        {
            m_properties[name] = new KeyValuePair<PropertyContent, object>(content, value);
        }

        private bool GetProperty<T>(string name, out T value)
        {
            KeyValuePair<PropertyContent, object> property;
            if (m_properties.TryGetValue(name, out property) && property.Value is T)
            {
                value = (T)property.Value;
                return true;
            }
            value = default(T);
            return false;
        }

        public bool HasNodeProperty(string name, out PropertyContent content)
        {
            KeyValuePair<PropertyContent, object> property;
            bool found = m_properties.TryGetValue(name, out property);
            content = property.Key;
            return found;
        }

        public string[] GetAllPropertiesWithType(PropertyContent content)
        {
            return m_properties.Where(property => property.Value.Key == content).Select(property => property.Key).ToArray();
        }

        public void RemoveProperty(string name)
        {
            m_properties.Remove(name);
        }

        public void SetBooleanProperty(string name, bool value)
        {
            SetProperty(name, PropertyContent.BOOLEAN, value);
        }

        public bool GetBooleanProperty(string name, out bool value)
        {
            return GetProperty(name, out value);
        }

        public void SetI32Property(string name, int value)
        {
            SetProperty(name, PropertyContent.NUMERIC, value);
        }

        public bool GetI32Property(string name, out int value)
        {
            return GetProperty(name, out value);
        }

        public void SetU32Property(string name, uint value)
        {
            SetProperty(name, PropertyContent.NUMERIC, value);
        }

        public bool GetU32Property(string name, out uint value)
        {
            return GetProperty(name, out value);
        }

        public void SetDoubleProperty(string name, double value)
        {
            SetProperty(name, PropertyContent.NUMERIC, value);
        }

        public bool GetDoubleProperty(string name, out double value)
        {
            return GetProperty(name, out value);
        }

        public void SetI32ArrayProperty(string name, int[] value)
        {
            SetProperty(name, PropertyContent.NUMERIC, value);
        }

        public bool GetI32ArrayProperty(string name, out int[] value)
        {
            return GetProperty(name, out value);
        }

        public void SetStringProperty(string name, string value)
        {
            SetProperty(name, PropertyContent.STRING, value);
        }

        public bool GetStringProperty(string name, out string value)
        {
            return GetProperty(name, out value);
        }

        /// <summary>Sets a node that this node depends on (an alias's channel, a connected node).</summary>
        public void SetDependentNodeValue(string name, BaseNodeType node)
        {
            SetProperty(name, PropertyContent.CONNECTED, node);
        }

        public bool GetDependentNodeValue(string name, out BaseNodeType node)
        {
            return GetProperty(name, out node);
        }

        public void SetDataSourceValue(string name, BaseNodeType node)
        {
            SetProperty(name, PropertyContent.DataSource, node);
        }

        public bool GetDataSourceNodeValue(string name, out BaseNodeType node)
        {
            return GetProperty(name, out node);
        }

        #endregion
    }

    public class RootType : BaseNodeType
    {
        public override IInspectorResult Accept(IVisitorWithInspection visitor)
        {
            return visitor.Visit(this);
        }
    }

    public class TargetSectionsType : BaseNodeType
    {
        public override IInspectorResult Accept(IVisitorWithInspection visitor)
        {
            return visitor.Visit(this);
        }
    }

    public class TargetType : BaseNodeType
    {
        /// <summary>The child sections, null when there are none.</summary>
        public SectionType[] Section
        {
            get { return ChildrenOfType<SectionType>(); }
        }

        public override IInspectorResult Accept(IVisitorWithInspection visitor)
        {
            return visitor.Visit(this);
        }
    }

    public class SectionType : BaseNodeType
    {
        /// <summary>The child channels, null when there are none.</summary>
        public ChannelType[] Channel
        {
            get { return ChildrenOfType<ChannelType>(); }
        }

        /// <summary>The child sections, null when there are none.</summary>
        public SectionType[] Section
        {
            get { return ChildrenOfType<SectionType>(); }
        }

        public override IInspectorResult Accept(IVisitorWithInspection visitor)
        {
            return visitor.Visit(this);
        }
    }

    public class ChannelType : BaseNodeType
    {
        private double[] m_defaultValue;

        public int RowDim { get; set; } = 1;

        public int ColDim { get; set; } = 1;

        public int DataLength
        {
            get { return RowDim * ColDim; }
        }

        /// <summary>The channel's initial value; zeros of its length until set.</summary>
        public double[] DefaultValue
        {
            get { return m_defaultValue ?? new double[DataLength]; }
            set { m_defaultValue = value; }
        }

        public bool IsFaultable { get; set; }

        public bool IsScalable { get; set; }

        public bool IsWritable { get; set; }

        public bool IsUnderTarget(TargetType target)
        {
            return IsAtOrBelow(target);
        }

        /// <summary>True when the node is this channel or one of its ancestors.</summary>
        public bool IsNodeRelative(BaseNodeType node)
        {
            return IsAtOrBelow(node);
        }

        public override NodeType GetNodeType()
        {
            return NodeType.Channel;
        }

        public override IInspectorResult Accept(IVisitorWithInspection visitor)
        {
            return visitor.Visit(this);
        }
    }

    public class AliasType : BaseNodeType
    {
        /// <summary>The channel that the alias's "Referenced Channel" names, or null.</summary>
        public ChannelType ResolveAliasReference
        {
            get
            {
                BaseNodeType node;
                GetDependentNodeValue("Referenced Channel", out node);
                return node as ChannelType;
            }
        }

        public override NodeType GetNodeType()
        {
            return NodeType.Alias;
        }

        public override IInspectorResult Accept(IVisitorWithInspection visitor)
        {
            return visitor.Visit(this);
        }
    }

    public class WaveformType : BaseNodeType
    {
        public WaveformTypeDataType DataType { get; set; }

        public override NodeType GetNodeType()
        {
            return NodeType.WAVEFORM;
        }
    }

    public class ParameterType : BaseNodeType
    {
        public override IInspectorResult Accept(IVisitorWithInspection visitor)
        {
            return visitor.Visit(this);
        }
    }
}

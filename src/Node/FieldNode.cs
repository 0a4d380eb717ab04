/*
 * Wraps one field of a given owner object as a tree node whose label shows the field's name, type
 * and current value, read again on each Refresh.
 */
using System.Reflection;

namespace Commander_Receiver.Node
{
    class FieldNode : BaseNode
    {
        readonly object m_Owner;
        readonly FieldInfo m_FieldInfo;

        public FieldNode(object owner, FieldInfo fieldInfo)
        {
            m_Owner = owner;
            m_FieldInfo = fieldInfo;
            Refresh();
        }

        public override void Refresh()
        {
            string value;
            try
            {
                Object = m_FieldInfo.GetValue(m_Owner);
                value = Object != null ? Object.ToString() : "(null)";
            }
            catch (System.Exception ex)
            {
                // If reading the field throws, the label shows the exception message in
                // parentheses, and Object keeps its previous value.
                value = "(" + ex.Message + ")";
            }
            Text = m_FieldInfo.Name + " : " + UnmangledTypeName(m_FieldInfo.FieldType) + " {" + value + "}";
            Name = m_FieldInfo.Name;
        }
    }
}

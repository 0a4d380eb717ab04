using System;
using System.Windows.Forms;

namespace Commander_Receiver.Node
{
    /// <summary>
    /// Tree nodes sort by their displayed Text.
    /// </summary>
    abstract class BaseNode : IComparable<BaseNode>
    {
        /// <summary>
        /// Builds a readable name for a generic type by recursing into its arguments, e.g.
        /// Dictionary&lt;String,List&lt;Int32&gt;&gt; instead of "Dictionary`2". Non-generic types
        /// return Name unchanged.
        /// </summary>
        protected static string UnmangledTypeName( Type type )
        {
            if ( type.IsGenericType )
            {
                // In the format "Name`nr" with the number of generic
                // arguments as opposed to an array of types.
                int paramIndex = type.Name.LastIndexOf('`');
                // Nested generic types defined inside a generic outer type may carry no backtick,
                // so the whole name is kept when none is found.
                string typeName = paramIndex >= 0 ? type.Name.Substring(0, paramIndex) : type.Name;
                typeName += '<';

                Type[] args = type.GetGenericArguments();
                bool isFirst = true;
                foreach ( Type arg in args )
                {
                    if ( !isFirst ) typeName += ",";
                    typeName += UnmangledTypeName(arg);
                    isFirst = false;
                }

                typeName += '>';
                return typeName;
            }
            return type.Name;
        }

        public abstract void Refresh();

        public object Object { get; protected set; }
        public string Text { get; protected set; }
        public string Name { get; protected set; }

        public int CompareTo( BaseNode other )
        {
            // Culture-sensitive ordering, so sorted nodes follow the user's locale. Expects other
            // to be non-null.
            return String.Compare(Text, other.Text, StringComparison.CurrentCulture);
        }
    }
}

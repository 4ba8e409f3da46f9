/*
 * Describes archive fields and their text form, which the header stores. Each field is written as
 * name:type:order, and the fields are joined with commas. FromString and FromStringOfNames parse
 * that text back. When rows are read, the order number serves as the protobuf field number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Garrino.Efir.Communication.Seriallization
{
    public class ArrayArchiveField
    {
        public string Name { get; private set; }
        public Type Type { get; private set; }
        public int Order { get; private set; }

        /// <summary>
        /// Represent information about fiels in archive
        /// </summary>
        /// <param name="name">Name of field</param>
        /// <param name="type">Type of field</param>
        /// <param name="order"></param>
        public ArrayArchiveField(string name, Type type,int order)
        {
            this.Type = type;
            this.Name = name;
            this.Order = order;
        }

        private ArrayArchiveField() { }

        public string AsString
        {
            get {
                string type;
                // Nullable types are written as the underlying type's full name plus '?', so int?
                // becomes System.Int32?. This keeps the text free of the assembly-qualified
                // argument list, with its commas, that the nullable type's own FullName carries.
                if (this.Type.IsGenericType && this.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    type=this.Type.GetGenericArguments()[0].FullName+"?";
                }
                else
                {
                    type = this.Type.FullName;
                }
                return String.Format("{0}:{1}:{2}", this.Name, type, this.Order); 
            }
        }

        public static ArrayArchiveField FromString(string definition)
        {
            var result = new ArrayArchiveField();
            // Splits into at most three parts, so the order is everything after the second colon.
            // Empty parts are dropped, so 'Id::1' gives only two parts: 1 is then taken as the
            // type name and Order stays 0.
            var param=definition.Split(new char[] { ':' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (param.Length >= 1)
                result.Name = param[0];
            if (param.Length >= 2)
            {
                string type = param[1];
                if(type.EndsWith("?"))
                {
                    // Undoes the '?' shorthand: System.Int32? becomes
                    // System.Nullable`1[System.Int32], a name that Type.GetType accepts.
                    type = "System.Nullable`1[" + type.Remove(type.Length - 1, 1) +"]";
                }
                // Without an assembly name, Type.GetType searches only the calling assembly and
                // the core library, and it returns null when nothing matches.
                result.Type =Type.GetType(type);
            }
            if (param.Length >= 3)
                result.Order = Int32.Parse(param[2]);



            return result;
        }

        public override bool Equals(object obj)
        {
            var definition = obj as ArrayArchiveField;
            // Order is not compared, so Id:System.Int32:1 equals Id:System.Int32:2.
            return (definition != null) && (definition.Type == this.Type) && (definition.Name == this.Name);
            
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

    }

    [DebuggerDisplay("{AsStringOfNames}")]
    public class ArrayArchiveFieldCollecton: List<ArrayArchiveField>
    {
        public const string FieldSeparator = ",";

        public static ArrayArchiveFieldCollecton FromStringOfNames(string stringOfNames)
        {
            var result=new ArrayArchiveFieldCollecton();
            // Empty items between separators are dropped, so ',,a:System.String:1' yields one
            // field.
            var items=stringOfNames.Split(new string[] { FieldSeparator }, StringSplitOptions.RemoveEmptyEntries);
            result.AddRange(items.Select(ArrayArchiveField.FromString));
            return result;
        }

        public void Add(string name, Type type, int order)
        {
            ArrayArchiveField definition = new ArrayArchiveField(name, type, order); 
            this.Add(definition);
        }

        public string AsStringOfNames
        {
            get
            {
                return ToString();
            }
        }

        public override string ToString()
        {
            // Joins each field's AsString with commas, the form that FromStringOfNames reads back.
            var result = String.Join(FieldSeparator,this.Select(x=>x.AsString).ToArray());
            return result;
        }

    }
}

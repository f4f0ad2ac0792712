/*
 * Builds message objects from text and turns them back into text. Derived messages pass
 * "key|value" strings to setValues, which uses reflection to find a public field by the key's name
 * and converts the value into an int, bool or string. For a List field, each pair adds one element
 * instead. ToString prints every public instance field, and serialize and deserialize round-trip a
 * message through XmlSerializer using its runtime type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace CyvoLor
{
    public class Message
    {
        protected DateTime timestamp;
        protected string name;
        protected String type;

        public string CommandID;
        public Boolean processed;


        public Message()
        {
        }

        public Message(String name)
        {
            this.name = name;
        }

        public Message(DateTime timestamp, String name)
        {

            this.timestamp = timestamp;
            this.name = name;
        }

        /// <summary>
        /// Each pair is handled on its own, so a bad pair is skipped and the rest still apply. For
        /// example, "count | 5" trims to key "count" and value "5", and an int field named count
        /// becomes 5.
        /// </summary>
        protected void setValues(Message target, List<string> keyValuePairs)
        {
            if (keyValuePairs != null && keyValuePairs.Count > 0)
                for (var j = 0; j < keyValuePairs.Count; j++)
                {
                    // Text after a second '|' is ignored. A pair with no '|' has no value and is
                    // skipped.
                    string[] keyValue = keyValuePairs.ElementAt(j).Split('|');

                    string key = null, value = null;

                    if (keyValue.Count() > 0)
                        if (keyValue[0] != null)
                            key = keyValue[0].Trim();
                    if (keyValue.Count() > 1)
                        if (keyValue[1] != null)
                            value = keyValue[1].Trim();

                    // Any conversion error, such as "abc" for an int field, is swallowed here, so
                    // that field keeps its previous value.
                    if (key != null && value != null)
                        try
                        {
                            FieldInfo f = getFieldInfo(target, key);
                            if (f != null)
                            {
                                setValues(f, target, key, value);
                            }
                        }
                        catch (Exception)
                        {
                        }



                }
        }

        /// <summary>
        /// A key like "items[2]" is cut back to "items". The bracket text is only used to choose
        /// the field name.
        /// </summary>
        protected FieldInfo getFieldInfo(Message target, String fieldName)
        {
            if (fieldName.Contains("[") && fieldName.Contains("]"))
            {
                fieldName = fieldName.Substring(0, fieldName.IndexOf("[")).Trim();
            }

            // GetField with no binding flags finds only public fields, so keys that name protected
            // members such as name are not found.
            FieldInfo f = target.GetType().GetField(fieldName);
            return f;

        }

        protected void setValues(FieldInfo f, Message target, String key, String value)
        {

            // For list fields every matching pair appends one element in input order, so
            // "items[0]|a" and "items[1]|b" give [a, b] whatever numbers the brackets hold.
            if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
            {
                // it's a list!
                Type valueType = f.FieldType.GetGenericArguments()[0];

                object list;
                // The list is created on first use, so later pairs add to the same instance.
                if (f.GetValue(target) == null)
                {
                    list = f.FieldType.GetConstructors()[0].Invoke(new object[0]);
                    f.SetValue(target, list);
                }

                object list_ = f.GetValue(target);

                object parsedValue = parseValue(valueType, target, key, value);

                MethodInfo mi = list_.GetType().GetMethod("Add");

                mi.Invoke(list_, new[] { parsedValue });

            }
            else {
                f.SetValue(target, parseValue(f.FieldType, target, key, value));
            }
        }

        protected object parseValue(Type fieldType, Message target, string key, string value)
        {
            if (fieldType == typeof(int))
            {
                return Convert.ToInt32(value);
            }
            else if (fieldType == typeof(Boolean))
            {
                return Convert.ToBoolean(value);
            }
            else if (fieldType == typeof(String))
            {
                return value;
            }
            // Any other type gives null. For a value-type field that SetValue then rejects, and
            // the exception is swallowed in the caller.
            return null;
        }

        public String getName()
        {
            return name;
        }

        public string getTimeStamp()
        {
            return timestamp.ToLongTimeString();
        }

        public DateTime getDtmTimeStamp()
        {
            return timestamp;
        }

        public override string ToString()
        {
            string returnString = null;

            // When the object has no public instance fields, the loop never runs and null is
            // returned rather than an empty string.
            FieldInfo[] fields = this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);

            for (int i = 0; i < fields.Length; i++)
            {
                returnString += fields[i].Name + " : ";
                returnString += Convert.ToString(fields[i].GetValue(this)) + "\n";
            }

            return returnString;
        }

        internal string serialize()
        {
            // Serializing with the runtime type keeps the fields of derived message classes.
            XmlSerializer ser = new XmlSerializer(this.GetType());

            StringWriter stringWriter = new StringWriter();

            ser.Serialize(stringWriter, this);

            return stringWriter.ToString();
        }

        public static T deserialize<T>(string xmlStr)
        {
            XmlSerializer ser = new XmlSerializer(typeof(T));
            StringReader reader = new StringReader(xmlStr);

            T deserialized = (T)ser.Deserialize(reader);

            reader.Close();

            return deserialized;
        }

    }
}

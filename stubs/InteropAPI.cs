// Stand-in for NationalInstruments.TestStand.Interop.API, the API of the test executive engine
// that loads this library. The engine is a whole host program and can't be had here: these classes
// only hold what the engine hands in, with the members the library calls and the few a host needs
// to build results (a container, an array of elements, SetValBoolean, SetPropertyObject).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum PropertyValueTypes
    {
        PropValType_Number,
        PropValType_String,
        PropValType_Boolean,
        PropValType_Container,
        PropValType_Reference
    }

    public enum ResultRecordingOptions
    {
        RecordAll,
        RecordMainOnly,
        RecordNoResults
    }

    [Flags]
    public enum ReportSectionReportOptions
    {
        ReportOptionSubsequenceHasNewResults = 1,
        ReportOptionPostActionHasNewResults = 2
    }

    public class ArrayDimensions
    {
        private readonly int[] mSizes;

        internal ArrayDimensions(int[] sizes)
        {
            mSizes = sizes;
        }

        public int[] GetDimensionsSizes()
        {
            return mSizes;
        }
    }

    /// <summary>
    /// An array is a container whose ElementType gives its elements' type.
    /// </summary>
    public class PropertyObjectType
    {
        internal PropertyObjectType(PropertyValueTypes valueType, PropertyObjectType elementType, int[] sizes)
        {
            ValueType = valueType;
            ElementType = elementType;
            ArrayDimensions = new ArrayDimensions(sizes);
        }

        public PropertyValueTypes ValueType { get; }

        public PropertyObjectType ElementType { get; }

        public ArrayDimensions ArrayDimensions { get; }
    }

    /// <summary>
    /// A property: a container of named properties, an array of elements, or one number, string,
    /// boolean or object reference. Lookups are dotted paths into nested containers; the options
    /// are accepted and ignored.
    /// </summary>
    public class PropertyObject
    {
        private readonly PropertyValueTypes mValueType;
        private readonly Dictionary<string, PropertyObject> mFields;
        private readonly List<PropertyObject> mElements;
        private readonly PropertyValueTypes mElementType;
        private readonly object mValue;

        /// <summary>
        /// An empty container.
        /// </summary>
        public PropertyObject()
        {
            mValueType = PropertyValueTypes.PropValType_Container;
            mFields = new Dictionary<string, PropertyObject>();
        }

        /// <summary>
        /// An array of elements of one type; container elements are the given containers.
        /// </summary>
        public PropertyObject(PropertyValueTypes elementType, params object[] elements)
        {
            mValueType = PropertyValueTypes.PropValType_Container;
            mElementType = elementType;
            mElements = new List<PropertyObject>();
            foreach (object element in elements)
            {
                mElements.Add(NewElement(elementType, element));
            }
        }

        private PropertyObject(object value, PropertyValueTypes valueType)
        {
            mValueType = valueType;
            mValue = value;
        }

        private static PropertyObject NewElement(PropertyValueTypes elementType, object value)
        {
            if (elementType == PropertyValueTypes.PropValType_Container)
            {
                return (PropertyObject)value ?? new PropertyObject();
            }
            return new PropertyObject(value, elementType);
        }

        public PropertyObjectType Type
        {
            get
            {
                if (mElements == null)
                {
                    return new PropertyObjectType(mValueType, null, new int[0]);
                }
                return new PropertyObjectType(mValueType, new PropertyObjectType(mElementType, null, new int[0]), new[] { mElements.Count });
            }
        }

        private bool TryFind(string lookupString, out PropertyObject property)
        {
            property = this;
            foreach (string name in lookupString.Split('.'))
            {
                if (property.mFields == null || !property.mFields.TryGetValue(name, out property))
                {
                    return false;
                }
            }
            return true;
        }

        private PropertyObject Find(string lookupString)
        {
            if (!TryFind(lookupString, out PropertyObject property))
            {
                throw new COMException("Unknown variable or property name '" + lookupString + "'.");
            }
            return property;
        }

        /// <summary>
        /// Missing containers along the dotted path are created, and the last name is set, whatever
        /// the options. TestStand itself creates a missing property only when the options include
        /// PropOption_InsertIfMissing, and otherwise reports an unknown-property error.
        /// </summary>
        private void Set(string lookupString, PropertyObject value)
        {
            string[] names = lookupString.Split('.');
            PropertyObject container = this;
            for (int i = 0; i < names.Length - 1; i++)
            {
                if (!container.mFields.TryGetValue(names[i], out PropertyObject next))
                {
                    next = new PropertyObject();
                    container.mFields[names[i]] = next;
                }
                container = next;
            }
            container.mFields[names[names.Length - 1]] = value;
        }

        public bool Exists(string lookupString, int options = 0)
        {
            return TryFind(lookupString, out _);
        }

        public PropertyObject GetPropertyObject(string lookupString, int options = 0)
        {
            return Find(lookupString);
        }

        public void SetPropertyObject(string lookupString, int options, PropertyObject value)
        {
            Set(lookupString, value);
        }

        public double GetValNumber(string lookupString, int options = 0)
        {
            return Convert.ToDouble(Find(lookupString).mValue);
        }

        public string GetValString(string lookupString, int options = 0)
        {
            return (string)Find(lookupString).mValue;
        }

        public bool GetValBoolean(string lookupString, int options = 0)
        {
            return (bool)Find(lookupString).mValue;
        }

        public void SetValString(string lookupString, int options, string value)
        {
            Set(lookupString, new PropertyObject(value, PropertyValueTypes.PropValType_String));
        }

        public void SetValNumber(string lookupString, int options, double value)
        {
            Set(lookupString, new PropertyObject(value, PropertyValueTypes.PropValType_Number));
        }

        public void SetValBoolean(string lookupString, int options, bool value)
        {
            Set(lookupString, new PropertyObject(value, PropertyValueTypes.PropValType_Boolean));
        }

        public int GetNumElements()
        {
            return mElements.Count;
        }

        /// <summary>
        /// Grows the array with empty elements, or shrinks it.
        /// </summary>
        public void SetNumElements(int numElements, int options)
        {
            if (numElements < mElements.Count)
            {
                mElements.RemoveRange(numElements, mElements.Count - numElements);
            }
            while (mElements.Count < numElements)
            {
                mElements.Add(NewElement(mElementType, null));
            }
        }

        public PropertyObject GetPropertyObjectByOffset(int arrayOffset, int options)
        {
            return mElements[arrayOffset];
        }

        public object GetValInterfaceByOffset(int arrayOffset, int options)
        {
            return mElements[arrayOffset].mValue;
        }

        public string GetValStringByOffset(int arrayOffset, int options)
        {
            return (string)mElements[arrayOffset].mValue;
        }

        public double GetValNumberByOffset(int arrayOffset, int options)
        {
            return Convert.ToDouble(mElements[arrayOffset].mValue);
        }
    }

    public class StepType
    {
        public string Name { get; set; }
    }

    public class SequenceFile
    {
        public string Path { get; set; }
    }

    public class Sequence
    {
        public string Name { get; set; }

        public SequenceFile SequenceFile { get; set; }

        public bool DisableResults { get; set; }
    }

    public class Step
    {
        public string Name { get; set; }

        public Sequence Sequence { get; set; }

        public StepType StepType { get; set; }

        public bool IsSequenceCall { get; set; }

        public ResultRecordingOptions ResultRecordingOption { get; set; }
    }

    public class Thread
    {
        public int Id { get; set; }
    }

    public class SequenceContext
    {
        public Report Report { get; set; }

        public Thread Thread { get; set; }

        public Step CallingStep { get; set; }
    }

    public class Report
    {
        public bool SuspendReportRefresh { get; set; }

        public string Location { get; set; }

        public ReportSection NewReportSection()
        {
            return new ReportSection();
        }
    }

    public class ReportSection
    {
        public string Header { get; set; } = String.Empty;

        public string Body { get; set; } = String.Empty;

        public string Footer { get; set; } = String.Empty;

        public ReportSections ReportSubsections { get; } = new ReportSections();

        /// <summary>
        /// The header, the body, each subsection's text in order, then the footer.
        /// </summary>
        public string GetAllText()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder(Header).Append(Body);
            foreach (ReportSection subsection in ReportSubsections)
            {
                text.Append(subsection.GetAllText());
            }
            return text.Append(Footer).ToString();
        }
    }

    /// <summary>
    /// An ordered list of report sections; an index of -1 appends.
    /// </summary>
    public class ReportSections : IEnumerable<ReportSection>
    {
        private readonly List<ReportSection> mSections = new List<ReportSection>();

        public int Count => mSections.Count;

        public ReportSection this[int index] => mSections[index];

        public void InsertExisting(ReportSection section, int index)
        {
            mSections.Insert(index == -1 ? mSections.Count : index, section);
        }

        public ReportSection Insert(int index, string header, string body, string footer)
        {
            ReportSection section = new ReportSection { Header = header, Body = body, Footer = footer };
            InsertExisting(section, index);
            return section;
        }

        public void Remove(int index)
        {
            mSections.RemoveAt(index);
        }

        public void Clear()
        {
            mSections.Clear();
        }

        public IEnumerator<ReportSection> GetEnumerator()
        {
            return mSections.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

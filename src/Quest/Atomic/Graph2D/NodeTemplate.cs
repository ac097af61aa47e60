/*
 * Describes how the records of one factory type appear as graph nodes: which fields make up the
 * node label, which linkable fields become edges, and per-field templates for edge layout, labels
 * and visibility. SetFactory must run before NodeName, NodeEdges, GetSiblingMode or
 * GetDisplayOrder give results, because it resolves FieldNames and the factory's fields into
 * field-info arrays. NodeName uses Builder to find the template of a linked record's type and
 * recurses into it, with a per-thread set stopping cycles. Field templates are made lazily by the
 * indexers and stored both by name and by field index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Quest.Atomic;

namespace Quest.Atomic.Graph2D
{
    public class NodeTemplate : ICloneable
    {
        /// <summary>
        /// Looked up by NodeName to find the template for a linked record's factory; Clone shares
        /// the same builder.
        /// </summary>
        internal GraphBuilder Builder;
        [Obsolete]
        private static char[] NameFieldDelimiters = new char[] { '|', ',', ';' };
        /// <summary>
        /// Order matters: the first name field is the plain label text, later ones are added as
        /// groups, and GetDisplayOrder returns positions in this order.
        /// </summary>
        public string[] FieldNames;

        public Quest.Graph2D.NodeLayout NodeLayout = new Quest.Graph2D.NodeLayout();
        public Quest.Graph2D.EdgeLayout EdgeLayout = new Quest.Graph2D.EdgeLayout();
        public bool Visible = true;

        private IAtomFieldInfo[] _nameFieldInfo;
        private IAtomFieldInfo[] _edgeFieldInfo;
        private IAtomFieldInfo[] _otherFieldInfo;
        /// <summary>
        /// Gives an empty array rather than null when the factory has no linkable fields or
        /// SetFactory has not run.
        /// </summary>
        internal IAtomFieldInfo[] EdgeFields { get { return _edgeFieldInfo ?? new IAtomFieldInfo[0]; } }
        /// <summary>
        /// Parallel to _edgeFieldInfo: entry i is the sibling mode of linkable field i.
        /// </summary>
        private Quest.Graph2D.EdgeSiblingMode[] _edgeSiblingModes;      // linkable field sibling properties

        private FieldTemplates _fieldTemplates;    // description of fields

        /// <summary>
        /// Holds the records whose labels are being built further up the current thread's NodeName
        /// recursion. Because it is per thread, it is created lazily in NodeName rather than by an
        /// initializer.
        /// </summary>
        [ThreadStatic]
        private static HashSet<IAtom> _naming;    // records whose labels are being built

        public NodeTemplate() { }

        [Obsolete]
        public NodeTemplate(string fieldName)
        {
            if (!String.IsNullOrEmpty(fieldName))
            {
                // For example, "Name|Owner;Date" splits into three field names.
                FieldNames = fieldName.Split(NameFieldDelimiters);
            }
        }
        public NodeTemplate(string[] fieldNames)
        {
            FieldNames = fieldNames;
        }
          
        #region ICloneable Members

        /// <summary>
        /// Builder and the FieldNames array are shared with the copy, while the layouts and field
        /// templates are cloned. The resolved field infos and sibling modes are not copied, so
        /// SetFactory has to be called on the copy.
        /// </summary>
        public object Clone()
        {
            NodeTemplate copy = new NodeTemplate();
            copy.Builder = this.Builder;
            copy.FieldNames = this.FieldNames;
            copy.Visible = this.Visible;
            if (this.NodeLayout != null) copy.NodeLayout = (Quest.Graph2D.NodeLayout)this.NodeLayout.Clone();
            if (this.EdgeLayout != null) copy.EdgeLayout = (Quest.Graph2D.EdgeLayout)this.EdgeLayout.Clone();
            if (_fieldTemplates != null) copy._fieldTemplates = (FieldTemplates)this._fieldTemplates.Clone();
            return copy;
        }

        #endregion

        internal void SetFactory(IAtomFactoryInfo factory)
        {
            if (this.FieldNames != null && this.FieldNames.Length > 0)
            {
                // Resolves only when names are given, so a template without FieldNames keeps
                // _nameFieldInfo null and NodeName returns "".
                this._nameFieldInfo = AtomInfo.GetFields(factory, AtomInfo.FieldFlags.All, FieldNames);
            }

            this._otherFieldInfo = AtomInfo.GetFields(factory, AtomInfo.FieldFlags.Editable);
            // Empty results are stored as null, which the other methods test for.
            if (this._otherFieldInfo.Length == 0) { this._otherFieldInfo = null; }

            this._edgeFieldInfo = AtomInfo.GetFields(factory, AtomInfo.FieldFlags.Linkable);
            if (this._edgeFieldInfo.Length == 0)
            {
                this._edgeFieldInfo = null;
            }
            else
            {   // fix up the siblingModes
                
                // A linkable field gets Auto when any other linkable field is compatible with it
                // in either direction, otherwise None. For example, with two mutually compatible
                // link fields both get Auto, and a single link field gets None.
                this._edgeSiblingModes = new Quest.Graph2D.EdgeSiblingMode[this._edgeFieldInfo.Length];
                for (int i = 0; i < this._edgeFieldInfo.Length; i++)
                {
                    Quest.Graph2D.EdgeSiblingMode siblingMode = Quest.Graph2D.EdgeSiblingMode.None;
                    for (int j = 0; j < this._edgeFieldInfo.Length; j++)
                    {
                        if (i == j) { continue; }   // you can't be a sibling of yourself
                        if (this._edgeFieldInfo[i].FieldTypeFactory.IsCompatibleWithField(this._edgeFieldInfo[j]) ||
                            this._edgeFieldInfo[j].FieldTypeFactory.IsCompatibleWithField(this._edgeFieldInfo[i]))
                        {
                            siblingMode = Quest.Graph2D.EdgeSiblingMode.Auto;
                            break;
                        }
                    }
                    this._edgeSiblingModes[i] = siblingMode;
                }
            }
        }

        /// <summary>
        /// Produces a display label from NodeName by turning the internal group marks (NewLine
        /// followed by LabelGroupPrefix) into groupSeparator and the remaining NewLines into
        /// lineSeparator. The control-character placeholders keep a separator that itself contains
        /// NewLine from being replaced again. Groups are handled first because their mark contains
        /// NewLine.
        /// </summary>
        public string NodeName(IAtom item, string groupSeparator, string lineSeparator)
        {
            const string replacementGroup = "\u0002";
            const string replacementLine = "\u0003";
            string nodeName = this.NodeName(item);
            
            nodeName = nodeName.Replace(Atom.NewLine.ToString() + Quest.Graph2D.Node.LabelGroupPrefix.ToString(), replacementGroup);
            nodeName = nodeName.Replace(Atom.NewLine.ToString(), replacementLine);
            nodeName = nodeName.Replace(replacementGroup, groupSeparator);
            nodeName = nodeName.Replace(replacementLine, lineSeparator);

            // Leading and trailing separators are trimmed. For example, an empty first field
            // followed by "B" gives NewLine + prefix + "B", which becomes ", B" with separator ",
            // " and is trimmed to "B".
            while (!String.IsNullOrEmpty(groupSeparator) && nodeName.StartsWith(groupSeparator))
            {
                nodeName = nodeName.Substring(groupSeparator.Length);
            }
            while (!String.IsNullOrEmpty(groupSeparator) && nodeName.EndsWith(groupSeparator))
            {
                nodeName = nodeName.Substring(0, nodeName.Length - groupSeparator.Length);
            }
            while (!String.IsNullOrEmpty(lineSeparator) && nodeName.StartsWith(lineSeparator))
            {
                nodeName = nodeName.Substring(lineSeparator.Length);
            }
            while (!String.IsNullOrEmpty(lineSeparator) && nodeName.EndsWith(lineSeparator))
            {
                nodeName = nodeName.Substring(0, nodeName.Length - lineSeparator.Length);
            }
            return nodeName;
        }

        /// <summary>
        /// Builds the raw label from the name fields. Returns "" when no name fields were resolved.
        /// </summary>
        public virtual String NodeName(IAtom item)
        {
            if (_nameFieldInfo == null) { return ""; }
            string result = "";
            for (int i = 0; i < _nameFieldInfo.Length; i++)
            {
                // A linked record is labelled by its own type's template, so the label nests
                // recursively. A record whose label is being built further up is left out, so the
                // labels of records that link to each other in a cycle through name fields end.
                object value = _nameFieldInfo[i].GetValue(item);
                string fieldText = "";
                if (value != null)
                {
                    if (value is IAtom)
                    {
                        IAtom linkValue = (IAtom)value;
                        NodeTemplate linkTemplate = this.Builder[linkValue.GetFactory()];
                        if (linkTemplate != null)
                        {
                            // The set is created here on first use in each thread.
                            if (_naming == null) _naming = new HashSet<IAtom>();
                            // A linked record is skipped, leaving its text empty, when it is the
                            // record itself or one already being labelled higher up. The record
                            // added to the set is the current one, and finally removes it even if
                            // the nested call throws, so the set is empty again after the
                            // outermost call.
                            if (linkValue != item && !_naming.Contains(linkValue))
                            {
                                _naming.Add(item);
                                try { fieldText = linkTemplate.NodeName(linkValue); }
                                finally { _naming.Remove(item); }
                            }
                        }
                        else
                        {
                            // A linked record whose type has no template in the builder falls back
                            // to its plain string form.
                            fieldText = Convert.ToString(value);
                        }
                    }
                    else
                    {
                        fieldText = Convert.ToString(value);
                    }
                }
                // The first field is taken even when empty, while a later field is added only when
                // its text is non-empty, so empty groups never appear.
                if (i == 0)
                {   // attribute 0 is just text
                    result = fieldText;
                }
                else if (fieldText != "")
                {   // attributes after the first are label value pairs
                    result = result + Atom.NewLine + Quest.Graph2D.Node.LabelGroupPrefix + fieldText;
                }
            }
            return result;
        }

        /// <summary>
        /// Yields one edge for each linkable field whose value is non-null, with that field's
        /// sibling mode from the parallel array. Returns an empty list before SetFactory or when
        /// there are no linkable fields.
        /// </summary>
        internal IList<NodeEdge> NodeEdges(IAtom item)
        {
            List<NodeEdge> result = new List<NodeEdge>();
            if (this._edgeFieldInfo != null)
            {
                for (int i = 0; i < this._edgeFieldInfo.Length; i++)
                {
                    IAtomFieldInfo field = this._edgeFieldInfo[i];
                    IAtom atomValue = (IAtom)field.GetValue(item);
                    if (atomValue != null)
                    {
                        NodeEdge nodeEdge = new NodeEdge();
                        nodeEdge.Field = field;
                        nodeEdge.Value = atomValue;
                        nodeEdge.SiblingMode = this._edgeSiblingModes[i];
                        result.Add(nodeEdge);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// With canCreate false, this returns null without allocating, so read-only queries add no
        /// entries. When creating, it copies the template-wide EdgeLayout and registers the new
        /// template under both the field's name and its index.
        /// </summary>
        private Quest.Atomic.Graph2D.FieldTemplate GetFieldTemplate(IAtomFieldInfo field, bool canCreate)
        {
            if (_fieldTemplates == null)
            {
                if (canCreate)
                {
                    _fieldTemplates = new FieldTemplates();
                }
                else
                {
                    return null;
                }
            }

            FieldTemplate result = _fieldTemplates[field.Index];
            if (result == null)
            {
                if (canCreate)
                {
                    result = new FieldTemplate();
                    result.EdgeLayout = (Quest.Graph2D.EdgeLayout)this.EdgeLayout.Clone();
                    this._fieldTemplates.Add(field.Name, result);
                    this._fieldTemplates[field.Index] = result; // do it again to make sure that they are in synch
                }
            }

            return result;
        }


        /// <summary>
        /// Looks up by name. When creating, it finds the field's index among the linkable fields
        /// first, then the editable ones, and copies the template-wide EdgeLayout for a match. A
        /// name matching neither is stored by name only and keeps the EdgeLayout a new
        /// FieldTemplate has.
        /// </summary>
        private Quest.Atomic.Graph2D.FieldTemplate GetFieldTemplate(String field, bool canCreate)
        {
            if (_fieldTemplates == null) 
            {
                if (canCreate)
                {
                    _fieldTemplates = new FieldTemplates();
                }
                else
                {
                    return null;
                }
            }

            FieldTemplate result = null;
            if (!this._fieldTemplates.TryGetValue(field, out result))
            {
                if (canCreate)
                {
                    result = new FieldTemplate();
                    int? fieldIndex = null;
                    if (_edgeFieldInfo != null)
                    {
                        foreach (IAtomFieldInfo edgeField in _edgeFieldInfo)
                        {
                            if (edgeField.Name == field) 
                            { 
                                fieldIndex = edgeField.Index;
                                result.EdgeLayout = (Quest.Graph2D.EdgeLayout)this.EdgeLayout.Clone();
                                break;
                            }
                        }
                    }

                    if ((fieldIndex == null) && _otherFieldInfo != null)
                    {
                        foreach (IAtomFieldInfo nonEdgeField in _otherFieldInfo)
                        {
                            if (nonEdgeField.Name == field)
                            {
                                fieldIndex = nonEdgeField.Index;
                                result.EdgeLayout = (Quest.Graph2D.EdgeLayout)this.EdgeLayout.Clone();
                                break;
                            }
                        }
                    }

                    this._fieldTemplates.Add(field, result);
                    if (fieldIndex != null) 
                    { 
                        // Throws when the index slot is already held by a template that is not
                        // found under this name.
                        if (this._fieldTemplates[fieldIndex.Value] != null) { throw new Exception("Assertion failed"); }
                        this._fieldTemplates[fieldIndex.Value] = result; 
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Get or Create fieldTemplate for field.
        /// </summary>
        public FieldTemplate this[IAtomFieldInfo field]
        {
            // Creates on access, so merely reading the indexer adds a template for the field.
            get
            {
                return GetFieldTemplate(field, true);
            }
        }

        public FieldTemplate this[string field]
        {
            get
            {
                return GetFieldTemplate(field, true);
            }
        }

        public Quest.Graph2D.EdgeLayout GetLayout(IAtomFieldInfo field)
        {
            FieldTemplate ft = this.GetFieldTemplate(field, false);
            // Falls back to the template-wide edge layout when the field has no template of its
            // own.
            return ft == null ? this.EdgeLayout : ft.EdgeLayout;
        }

        internal string GetLabel(IAtomFieldInfo field)
        {
            FieldTemplate ft = this.GetFieldTemplate(field, false);
            // Uses the field name when there is no template or it has no DisplayLabel.
            return ft == null ? field.Name : (ft.DisplayLabel ?? field.Name);
        }

        internal Quest.Graph2D.EdgeSiblingMode GetSiblingMode(IAtomFieldInfo field)
        {
            // Auto is also the answer for a field that is not one of this template's linkable
            // fields. Array.IndexOf matches with Equals on the field infos.
            if (_edgeFieldInfo == null)
            {   // edgeFields are undefined
                return Quest.Graph2D.EdgeSiblingMode.Auto;
            }
            int index = Array.IndexOf(_edgeFieldInfo, field);
            if (index < 0) { return Quest.Graph2D.EdgeSiblingMode.Auto; }
            return _edgeSiblingModes[index];
        }

        public bool GetIsVisible(IAtomFieldInfo field)
        {
            FieldTemplate ft = this.GetFieldTemplate(field, false);
            return ft == null ? true : ft.Visible;
        }

        /// <summary>
        /// Returns the field's position among the name fields, matched by name, and int.MaxValue
        /// for any other field so it sorts after all of them.
        /// </summary>
        public int GetDisplayOrder(IAtomFieldInfo field)
        {
            if (_nameFieldInfo != null)
            {
                for (int i = 0; i < _nameFieldInfo.Length; i++)
                {
                    if (_nameFieldInfo[i].Name == field.Name) { return i; }
                }
            }
            return int.MaxValue;
        }

        public string GetDisplayLabel(IAtomFieldInfo field)
        {
            string result = this.GetLabel(field);
            // GetLabel can return an empty DisplayLabel, which is replaced by the field name here.
            if (String.IsNullOrEmpty(result)) { return field.Name; }
            return result;
        }
    }
}

/*
 * Models a tree of folders with three-state check boxes: each node holds its children, a link to
 * its parent, and a nullable checked flag where null stands for a mix. Setting a node to checked
 * or unchecked pushes that value down through every descendant, and a node whose new state differs
 * from its parent's asks the parent to recount its children, so a change flows down the tree and
 * then back up. Each setter raises change notifications before and after it assigns, and FullName
 * builds a backslash-separated path by walking up the parents.
 */
using System.Collections.Generic;
using System.Linq;
using Mellera.Sync.Common.BaseClasses;

namespace Mellera.Sync.UI.Models
{
    /// <summary>
    /// Empty base class; derived models get their change notification members from
    /// NotificationObject.
    /// </summary>
    public abstract class BaseModel : NotificationObject
    {

    }
    public class ExcludeFolder : BaseModel
    {
        /// <summary>
        /// True means checked, false unchecked, and null a mix of checked and unchecked children,
        /// as UpdateCheckedState sets it; a new node starts checked.
        /// </summary>
        private bool? m_IsChecked = true;
        /// <summary>
        /// Starts as an empty list so that a leaf node's loops over its children run zero times.
        /// </summary>
        private IEnumerable<ExcludeFolder> m_ExcludedFolders = new List<ExcludeFolder>();
        private string m_Name;
        //-------------------------------------
        private ExcludeFolder m_Parent;
        //-------------------------------------
        public IEnumerable<ExcludeFolder> ExcludedFolders
        {
            get { return m_ExcludedFolders; }
            set
            {
                if (m_ExcludedFolders != value)
                {
                    RaisePropertyChanging(() => ExcludedFolders);
                    //-------------------------
                    m_ExcludedFolders = value;
                    //-------------------------
                    RaisePropertyChanged(() => ExcludedFolders);
                }
            }
        }
        public bool? IsChecked
        {
            get { return m_IsChecked; }
            set
            {
                if (m_IsChecked != value)
                {
                    RaisePropertyChanging(() => IsChecked);
                    //-------------------------
                    m_IsChecked = value;
                    //-------------------------
                    if (m_IsChecked == true || m_IsChecked == false)
                    {
                        foreach (ExcludeFolder ef in ExcludedFolders)
                        {
                            ef.IsChecked = value;
                        }
                    }
                    //-------------------------
                    if (Parent != null)
                    {
                        // Example: a child of a checked parent is unchecked. The states differ, so
                        // the parent recounts its children and may become null, which in turn can
                        // reach its own parent.
                        if (Parent.IsChecked != IsChecked)
                        {
                            Parent.UpdateCheckedState();
                        }
                    }
                    //-------------------------
                    RaisePropertyChanged(() => IsChecked);
                }
            }
        }
        public string Name
        {
            get { return m_Name; }
            set
            {
                if (m_Name != value)
                {
                    RaisePropertyChanging(() => Name);
                    m_Name = value;
                    RaisePropertyChanged(() => Name);
                }
            }
        }
        public string FullName
        {
            get
            {
                // Example: Name "Work" under a root named "Docs" gives "Docs\Work"; a root returns
                // its Name alone.
                return (Parent != null ? Parent.FullName + "\\" : string.Empty) + Name;
            }
        }
        public ExcludeFolder Parent
        {
            get { return m_Parent; }
            set
            {
                if (m_Parent != value)
                {
                    RaisePropertyChanging(() => Parent);
                    m_Parent = value;
                    RaisePropertyChanged(() => Parent);
                }
            }
        }
        //-------------------------------------
        public void UpdateCheckedState()
        {
            // Get the checked state from the children
            int checkedCount = 0;
            int uncheckedCount = 0;
            int indetermiedCount = 0;
            foreach (ExcludeFolder ef in ExcludedFolders)
            {
                if (ef.IsChecked == false)
                {
                    uncheckedCount++;
                }
                else if (ef.IsChecked == true)
                {
                    checkedCount++;
                }
                else
                {
                    indetermiedCount++;
                }
            }
            // Example: children true and false give checkedCount 1 and uncheckedCount 1, which
            // reaches the third branch and sets null. With no children all counts stay zero, no
            // branch runs, and the state is left unchanged.
            if (indetermiedCount > 0)
            {
                IsChecked = null;
            }
            else if (checkedCount > 0 && uncheckedCount == 0)
            {
                IsChecked = true;
            }
            else if (checkedCount > 0)
            {
                IsChecked = null;
            }
            else if(uncheckedCount > 0 && IsChecked ==true)
            {
                IsChecked = null;
            }
        }
       //-------------------------------------
        public override string ToString()
        {
            return Name;
        }
    }

}

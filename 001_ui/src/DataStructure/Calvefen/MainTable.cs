using Run;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DataStructure.Calvefen
{
    public class StatusOption
    {
        public Status Value { get; set; }
        //get string version of the value
        public string Label { get; set; }
    }
    public class Resolution
    {
        public Dictionary<string, HashSet<string>> Children = new Dictionary<string, HashSet<string>>();
        List<string> NewElements { get; set; } = new List<string>(); //This is just to save the + resolution types of items that will be created. 
        bool CurrentlyExistsOrNot { get; set; }
        public void AddNewChildren(string originalUid, List<string> finalUids)
        {
            try
            {
                // Dictionary.Add throws when originalUid is null or already present, and the
                // HashSet constructor throws when finalUids is null. Duplicate entries in
                // finalUids collapse into one.
                Children.Add(originalUid, new HashSet<string>(finalUids));
            }
            catch (Exception e)
            {
                InputOutput.Log($"Error in AddNewChildren: {e.Message}");
                // Each failure is logged and then rethrown as a plain Exception carrying only the
                // message, so callers can't tell a duplicate key from other errors by its type.
                throw new Exception($"Error in AddNewChildren: {e.Message}");
            }
        }
        /// <summary>
        /// Counts the originals recorded in Children, not the UIDs inside them; one original mapped
        /// to three UIDs gives 1.
        /// </summary>
        public int GetNewElementCount() => Children.Count;
        public List<string> GetNewElementUIDS() => NewElements;
    }

    public class CalvefenMainRow : INotifyPropertyChanged
    {
        public string Element1UID { get; set; } // Source of truth for Element 1, the UIDs can reference elements which don't exist anymore
        public string Element2UID { get; set; } // Source of truth for Element 2 
        public long element1Id { get; set; }
        public long element2Id { get; set; }
        public string Element1VID { get; set; }
        string Element2VID { get; set; }

        /// <summary>
        /// Private, and given a fresh Guid for each instance, so two rows with identical element
        /// data still differ here.
        /// </summary>
        Guid PrimaryKey { get; set; } = Guid.NewGuid();
        public string ClashCategory { get; set; } = "Other";

        private bool _isActiveNavigation;
        public bool IsActiveNavigation
        {
            get => _isActiveNavigation;
            set
            {
                // The guard raises PropertyChanged only on a real change, so setting the same
                // value twice notifies once.
                if (_isActiveNavigation != value)
                {
                    _isActiveNavigation = value;
                    OnPropertyChanged(nameof(IsActiveNavigation));
                }
            }
        }

        private bool _isRan ;
        public bool IsRan {
            get => _isRan;
            set
            {
                if (_isRan != value)
                {
                    _isRan = value;
                    OnPropertyChanged(nameof(IsRan));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Every new row starts as Unresolved until ChangeStatus or the StatusCurrent setter
        /// replaces this object.
        /// </summary>
        StatusOption _statusCurrent = new StatusOption()
        {
            Value = Status.UnResolved,
            Label = "Unresolved"
        };
        public Resolution Resolution { get; set; } = new Resolution();

        public CalvefenMainRow()
        {

        }

        public CalvefenMainRow AddUniqueId1(string uniqueId1)
        {
            this.Element1UID = uniqueId1;
            return this;
        }
        public CalvefenMainRow AddUniqueId2(string uniqueId2)
        {
            this.Element2UID = uniqueId2;
            return this;
        }
        public CalvefenMainRow AddElement1Id(long element1Id)
        {
            this.element1Id = element1Id;
            return this;
        }
        public CalvefenMainRow AddElement2Id(long element2Id)
        {
            this.element2Id = element2Id;
            return this;
        }
        public CalvefenMainRow AddElement1VID(string element1VID)
        {
            this.Element1VID = element1VID;
            return this;
        }
        public CalvefenMainRow AddElement2VID(string element2VID)
        {
            // Element2VID is private, yet it can still be set through this chained method.
            this.Element2VID = element2VID;
            return this;
        }
        public CalvefenMainRow ChangeStatus(StatusOption statusOption)
        {
            this.StatusCurrent = statusOption;
            return this;
        }
        public CalvefenMainRow ChangeResolution(Resolution resolution) {
            this.Resolution = resolution;
            return this;
        }
        public StatusOption StatusCurrent
        {
            get => _statusCurrent;
            set
            {
                // StatusOption has no equality override, so this compares references. Assigning a
                // different instance with the same Value and Label still raises PropertyChanged.
                if (_statusCurrent == value) return;
                _statusCurrent = value;
                OnPropertyChanged(nameof(StatusCurrent));
            }
        }

        public int RowNumber { get; set; }
    }
}

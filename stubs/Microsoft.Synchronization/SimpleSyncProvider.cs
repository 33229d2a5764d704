// Stand-in for Microsoft.Synchronization.SimpleProviders (Microsoft Sync Framework 2.1):
// SimpleSyncProvider and FullEnumerationSimpleSyncProvider with the schema, field and context types
// they use. Each session the subclass enumerates all its items; they are matched with the metadata
// store by the schema's identity rule, and a change of any other field makes the item pending. As
// destination the runtime calls InsertItem, UpdateItem and DeleteItem and stores the key and version
// they return; a recoverable error makes the change come again in the next session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Synchronization.Files;
using Microsoft.Synchronization.MetadataStorage;

namespace Microsoft.Synchronization.SimpleProviders
{
    public abstract class SimpleSyncProvider : SyncProvider
    {
        public abstract SyncIdFormatGroup IdFormats { get; }
        public abstract ItemMetadataSchema MetadataSchema { get; }
        public abstract short ProviderVersion { get; }

        public abstract void BeginSession();
        public abstract void EndSession();
        public abstract MetadataStore GetMetadataStore(out SyncId replicaId, out CultureInfo culture);
        public abstract object LoadChangeData(ItemFieldDictionary keyAndExpectedVersion, IEnumerable<SyncId> changeUnitsToLoad, RecoverableErrorReportingContext recoverableErrorReportingContext);
        public abstract void InsertItem(object itemData, IEnumerable<SyncId> changeUnitsToCreate, RecoverableErrorReportingContext recoverableErrorReportingContext, out ItemFieldDictionary keyAndUpdatedVersion, out bool commitKnowledgeAfterThisItem);
        public abstract void UpdateItem(object itemData, IEnumerable<SyncId> changeUnitsToUpdate, ItemFieldDictionary keyAndExpectedVersion, RecoverableErrorReportingContext recoverableErrorReportingContext, out ItemFieldDictionary keyAndUpdatedVersion, out bool commitKnowledgeAfterThisItem);
        public abstract void DeleteItem(ItemFieldDictionary keyAndExpectedVersion, RecoverableErrorReportingContext recoverableErrorReportingContext, out bool commitKnowledgeAfterThisItem);

        internal abstract void DetectChanges();

        internal override void BeginSync()
        {
            var formats = IdFormats;
            // The framework also accepts other id formats, including variable-length ones, whereas
            // this stub throws NotSupportedException unless both the replica id format and the
            // item id format are fixed at 16 bytes, so that each id fits a Guid.
            if (formats.ReplicaIdFormat.IsVariableLength || formats.ReplicaIdFormat.Length != 16 || formats.ItemIdFormat.IsVariableLength || formats.ItemIdFormat.Length != 16)
                throw new NotSupportedException("This stand-in keeps replica and item ids of 16 bytes only.");
            BeginSession();
            Metadata = GetMetadataStore(out var replicaId, out var culture);
            Metadata.Attach(replicaId.GetGuidId(), ProviderVersion);
            DetectChanges();
            ReportProgress(SessionProgressStage.ChangeDetection, 1, 1);
        }

        internal override void EndSync(bool completed)
        {
            Metadata.Save();
            if (completed)
                EndSession();
        }

        internal override bool TryLoadChange(StoredItem item, out object changeData)
        {
            var context = new RecoverableErrorReportingContext();
            // This stub always passes null for the change units to load, and null again for the
            // change units to create or update below, so items move only as whole units; the
            // framework passes the requested change units when the schema defines them.
            changeData = LoadChangeData(ToFields(item), null, context);
            return context.Error == null;
        }

        internal override object GetChangeData(StoredItem item)
        {
            TryLoadChange(item, out var changeData);
            return changeData;
        }

        internal override object WrapChangeData(object changeData)
        {
            return changeData == null ? null : new SimpleChangeData(changeData);
        }

        internal override bool Apply(StoredItem current, Guid id, bool deleted, object changeData)
        {
            var context = new RecoverableErrorReportingContext();
            ItemFieldDictionary updated = null;
            bool commit;
            var data = (changeData as SimpleChangeData)?.Data ?? changeData;
            if (deleted)
                DeleteItem(ToFields(current), context, out commit);
            else if (current == null || current.Deleted)
                InsertItem(data, null, context, out updated, out commit);
            else
                UpdateItem(data, null, ToFields(current), context, out updated, out commit);
            if (context.Error != null)
                return false;

            if (deleted)
            {
                Metadata.Items.Remove(current.Id);
            }
            else
            {
                if (current == null)
                {
                    current = new StoredItem { Id = id, Order = Metadata.Items.Count };
                    Metadata.Items.Add(id, current);
                }
                else if (current.Id != id)
                {
                    Metadata.ReKey(current, id);
                }
                current.Deleted = false;
                current.Pending = false;
                if (updated != null)
                {
                    // The store may have known this item under another SyncId: it is one item now.
                    var texts = ToTexts(updated);
                    foreach (var other in Metadata.Items.Values.Where(i => i != current && Identity(i.Fields) == Identity(texts)).ToList())
                        Metadata.Items.Remove(other.Id);
                    Set(current, texts);
                }
            }
            if (commit)
                Metadata.Save();
            return true;
        }

        internal Dictionary<uint, string> ToTexts(ItemFieldDictionary fields)
        {
            return fields.Values.Where(f => f.Value != null).ToDictionary(f => f.FieldId,
                f => f.Value is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(f.Value, CultureInfo.InvariantCulture));
        }

        internal static void Set(StoredItem item, Dictionary<uint, string> texts)
        {
            item.Fields.Clear();
            foreach (var text in texts)
                item.Fields.Add(text.Key, text.Value);
        }

        internal string Identity(Dictionary<uint, string> texts)
        {
            return string.Join("\0", MetadataSchema.IdentityRules.First().IdentityFieldIds.Select(id => texts.TryGetValue(id, out var text) ? text : string.Empty));
        }

        private ItemFieldDictionary ToFields(StoredItem item)
        {
            var fields = new ItemFieldDictionary();
            foreach (var definition in MetadataSchema.CustomFields.Where(d => item.Fields.ContainsKey(d.FieldId)))
            {
                var text = item.Fields[definition.FieldId];
                var type = definition.FieldType;
                fields.Add(new ItemField(definition.FieldId, type, type == typeof(byte[]) ? Convert.FromBase64String(text)
                    : type == typeof(Guid) ? Guid.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture)));
            }
            return fields;
        }

        /// <summary>
        /// A simple provider's change data as the other provider receives it. The sync engine reads
        /// the object LoadChangeData returned by reflection: field managedFileDataRetriever of the
        /// object in field unmanagedFileDataRetriever.
        /// </summary>
        private sealed class SimpleChangeData : IFileDataRetriever
        {
            private readonly ManagedData unmanagedFileDataRetriever;

            public SimpleChangeData(object data)
            {
                unmanagedFileDataRetriever = new ManagedData(data);
            }

            public object Data
            {
                get { return unmanagedFileDataRetriever.managedFileDataRetriever; }
            }

            public FileData FileData
            {
                get { return (Data as IFileDataRetriever)?.FileData; }
            }

            public Stream FileStream
            {
                get { return (Data as IFileDataRetriever)?.FileStream; }
            }

            private sealed class ManagedData
            {
                internal readonly object managedFileDataRetriever;

                public ManagedData(object data)
                {
                    managedFileDataRetriever = data;
                }
            }
        }
    }

    public abstract class FullEnumerationSimpleSyncProvider : SimpleSyncProvider
    {
        public abstract void EnumerateItems(FullEnumerationContext context);

        /// <summary>An item enumerated under a known identity with other fields is updated; one not enumerated is deleted.</summary>
        internal override void DetectChanges()
        {
            var context = new FullEnumerationContext();
            EnumerateItems(context);
            var known = new Dictionary<string, StoredItem>();
            foreach (var item in Metadata.Items.Values.OrderBy(i => i.Deleted))
            {
                var identity = Identity(item.Fields);
                if (!known.ContainsKey(identity))
                    known.Add(identity, item);
            }
            var reported = new HashSet<string>();
            int order = 0;
            foreach (var fields in context.Items)
            {
                var texts = ToTexts(fields);
                var identity = Identity(texts);
                if (!reported.Add(identity))
                    throw new DuplicateItemInMetadataStoreException("The item " + identity + " was enumerated twice.");
                if (!known.TryGetValue(identity, out var item))
                {
                    item = new StoredItem { Id = Guid.NewGuid(), Pending = true };
                    Metadata.Items.Add(item.Id, item);
                }
                else if (item.Deleted || texts.Count != item.Fields.Count || texts.Any(t => item[t.Key] != t.Value))
                {
                    item.Deleted = false;
                    item.Pending = true;
                }
                item.Order = order++;
                Set(item, texts);
            }
            foreach (var item in Metadata.Items.Values.Where(i => !i.Deleted && !reported.Contains(Identity(i.Fields))))
            {
                item.Deleted = true;
                item.Pending = true;
            }
        }
    }

    public class FullEnumerationContext
    {
        internal readonly List<ItemFieldDictionary> Items = new List<ItemFieldDictionary>();

        internal FullEnumerationContext()
        {
        }

        public void ReportItems(IEnumerable<ItemFieldDictionary> items)
        {
            Items.AddRange(items);
        }
    }

    public class RecoverableErrorReportingContext
    {
        internal RecoverableErrorData Error;

        internal RecoverableErrorReportingContext()
        {
        }

        public void RecordRecoverableErrorForChange(RecoverableErrorData recoverableErrorData)
        {
            Error = recoverableErrorData;
        }
    }

    public class RecoverableErrorData
    {
        public RecoverableErrorData(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class ItemMetadataSchema
    {
        public ItemMetadataSchema(IEnumerable<CustomFieldDefinition> customFields, IEnumerable<IdentityRule> identityRules)
        {
            CustomFields = customFields.ToList();
            IdentityRules = identityRules.ToList();
        }

        public IList<CustomFieldDefinition> CustomFields { get; }
        public IList<IdentityRule> IdentityRules { get; }
    }

    public class CustomFieldDefinition
    {
        public CustomFieldDefinition(uint fieldId, Type fieldType)
        {
            FieldId = fieldId;
            FieldType = fieldType;
        }

        /// <summary>
        /// This stub ignores fieldSize, while the framework uses it as the maximum size of a string
        /// or byte-array field.
        /// </summary>
        public CustomFieldDefinition(uint fieldId, Type fieldType, uint fieldSize) : this(fieldId, fieldType)
        {
        }

        public uint FieldId { get; }
        public Type FieldType { get; }
    }

    public class IdentityRule
    {
        public IdentityRule(IEnumerable<uint> identityFieldIds)
        {
            IdentityFieldIds = identityFieldIds.ToList();
        }

        public IList<uint> IdentityFieldIds { get; }
    }

    public class ItemField
    {
        public ItemField(uint fieldId, Type fieldType, object value)
        {
            FieldId = fieldId;
            Value = value;
        }

        public uint FieldId { get; }
        public object Value { get; }
    }

    public class ItemFieldDictionary : Dictionary<uint, ItemField>
    {
        public void Add(ItemField item)
        {
            Add(item.FieldId, item);
        }
    }
}

// Stand-in for the UC client's domain models (UC.Domain, not to be had): the CRM and call models that the API passes on, written from their callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using UC.AddinHost;
using UC.Common.CrmAddin;
using UC.Common.Graphics.Primitives;
using UC.Domain.Blobs;
using UC.Domain.Misc;
using UC.Domain.Models;

namespace UC.Domain
{
    public record CrmRecordTypeModel(string Id, string Name, string AddinId);

    public class CrmRecordModel
    {
        public string Id { get; set; }
        public string RecordTypeId { get; set; }
        public string AddinId { get; set; }
        public Dictionary<FieldWellKnownName, object> Fields { get; } = new Dictionary<FieldWellKnownName, object>();
        public IEnumerable<CrmAddinActionModel> Actions { get; set; } = Array.Empty<CrmAddinActionModel>();

        public CrmRecordModel ChangeActions(Func<IEnumerable<CrmAddinActionModel>, IEnumerable<CrmAddinActionModel>> change)
        {
            var copy = (CrmRecordModel)MemberwiseClone();
            copy.Actions = change(Actions).ToArray();
            return copy;
        }
    }
}

namespace UC.Domain.Models
{
    public interface ICallSourceModel
    {
        string Id { get; }
    }

    public class ContactModel
    {
        public ContactModel(string id) => Id = id;

        public string Id { get; }
        public string DisplayName { get; set; }
        public string DisplayTel { get; set; }
    }

    public record SearchParametersModel(string Query, string What, string Where)
    {
        public int Count { get; set; }
        public int Offset { get; set; }
        public bool WithPictures { get; set; }
    }

    public record CrmAddinTypeModel(string TypeFullName);

    public record CrmAddinModel(string Id, string Name, CrmAddinTypeModel Type);

    public class CrmAddinActionModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsActivity { get; set; }
        public byte[] Icon { get; set; }

        [JsonApiIgnore]
        public ImageSet ImageSet { get; set; }
    }

    public record CrmAddinSearchResultModel(CrmAddinModel Addin, IEnumerable<CrmRecordModel> Records, Exception Exception);
}

namespace UC.Domain.Misc
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonApiIgnoreAttribute : Attribute
    {
    }
}

namespace UC.Domain.Blobs
{
    public class ImageSet : Dictionary<UcSizeF, byte[]>
    {
        public byte[] GetBiggest(ref UcSizeF size)
        {
            if (Count == 0)
            {
                return null;
            }

            size = Keys.MaxBy(s => s.Width * s.Height);
            return this[size];
        }
    }
}

namespace UC.Domain.Utils
{
    public static class CrmActionUtils
    {
        public enum IncludeActivitesKind { Include, Exclude }

        public static void ConfigureActions(IEnumerable<CrmAddinActionModel> actions, Action<CrmAddinActionModel, bool> configure,
            AddinHostConfiguration cfg, IncludeActivitesKind includeActivities)
        {
            foreach (var action in actions)
            {
                bool visible = !cfg.HiddenCrmActions.Contains(action.Name) &&
                               (includeActivities == IncludeActivitesKind.Include || !action.IsActivity);
                configure(action, visible);
            }
        }
    }
}

using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Linq;
using System.Collections.Specialized;

namespace Calmebex.ServiceLibrary.Tools
{
    public class ContentTypeTools
    {
        /// <summary>
        /// Create a site content type in site
        /// </summary>
        /// <param name="web">Site object</param>
        /// <param name="contentTypeName">Display name for content type</param>
        /// <param name="parentItemCTypeId">Id of parent content type from which to inherit</param>
        /// <param name="group">Group of content type</param>
        /// <returns></returns>
        public static SPContentType CreateSiteContentType(SPWeb web, string contentTypeName, SPContentTypeId parentItemCTypeId, string group)
        {
            // Idempotent: when the name already exists, nothing is created and the existing type
            // is returned instead.
            if (web.AvailableContentTypes[contentTypeName] == null)
            {
                SPContentType parentCT = web.AvailableContentTypes[parentItemCTypeId];

                // Created as a child of the parent type and placed in this web's collection; the
                // group is set before it is added.
                SPContentType contentType = new SPContentType(parentCT, web.ContentTypes, contentTypeName)
                {
                    Group = group
                };

                web.ContentTypes.Add(contentType);
                contentType.Update();

                return contentType;
            }
            else
                return web.AvailableContentTypes[contentTypeName];
        }

        /// <summary>
        ///  Create a fields in a site and return a field object
        /// </summary>
        /// <param name="web">Site object</param>
        /// <param name="displayName">Display name of the field</param>
        /// <param name="fieldType">Type of the field to be created</param>
        /// <param name="groupDescriptor">Group of the field</param>
        /// <returns>Instance of field object that was created</returns>
        public static SPField CreateSiteColumn(SPWeb web, string displayName, SPFieldType fieldType, string groupDescriptor)
        {
            // ContainsField matches the display name; the lookup below runs against the internal
            // name returned by Add, which can differ from the display name.
            if (!web.Fields.ContainsField(displayName))
            {
                // The false argument makes the column optional.
                string internalName = web.Fields.Add(displayName, fieldType, false);
                SPField field = web.Fields.GetFieldByInternalName(internalName);
                field.Group = groupDescriptor;
                field.Update();
                return field;
            }
            else
                return web.Fields[displayName];
        }

        /// <summary>
        ///  Create a fields in a site and return a field object
        /// </summary>
        /// <param name="web">Site object</param>
        /// <param name="displayName">Display name of the field</param>
        /// <param name="fieldType">Type of the field to be created</param>
        /// <param name="groupDescriptor">Group of the field</param>
        /// <param name="choices">selectable options</param>
        /// <returns>Instance of field object that was created</returns>
        public static SPField CreateSiteColumn(SPWeb web, string displayName, SPFieldType fieldType, string groupDescriptor, StringCollection choices)
        {
            if (!web.Fields.ContainsField(displayName))
            {
                // Same as the overload above, with the given choices added for choice-style
                // fields; both flags are false.
                string internalName = web.Fields.Add(displayName, fieldType, false, false, choices);
                SPField field = web.Fields.GetFieldByInternalName(internalName);
                field.Group = groupDescriptor;
                field.Update();
                return field;
            }
            else
                return web.Fields[displayName];
        }

        /// <summary>
        ///  Add a field to a content type
        /// </summary>
        /// <param name="web">Site object</param>
        /// <param name="contentTypeId">Id of content type which should be augmented</param>
        /// <param name="field">Field object that shoud be added to content type</param>
        public static void AddFieldToContentType(SPWeb web, SPContentTypeId contentTypeId, SPField field)
        {
            SPContentType ct = web.ContentTypes[contentTypeId];
            // Does nothing if the content type is not in this web's own collection.
            if (ct == null) return;
            // Matched by title, so a different field with the same title also stops the add.
            if (ct.Fields.ContainsField(field.Title)) return; //Field already added
            SPFieldLink fieldLink = new SPFieldLink(field);
            ct.FieldLinks.Add(fieldLink);
            // Update pushes the new field link to the stored content type; without it the link is
            // lost.
            ct.Update();
        }

    }
}

/*
 * Given a target type, a root line and a reporting stream, returns an object.
 */
using System;

namespace Zalnovel.Model
{
    public interface IMetaTextSelector
    {
        object Select(Type t, MetaTextLine root, IMetaTextLoggingStream reporter);
    }
}

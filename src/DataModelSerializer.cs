/*
 * Wraps protobuf-net's default runtime model; the static constructor enables DateTime kind storage
 * once, before the first Serialize or Deserialize through this class.
 */
using System;
using System.IO;
using ProtoBuf.Meta;

public class DataModelSerializer
{
    static DataModelSerializer()
    {
        RuntimeTypeModel.Default.IncludeDateTimeKind = true;
    }

    public void Serialize(Stream dest, object value)
    {
        RuntimeTypeModel.Default.Serialize(dest, value);
    }

    public object Deserialize(Stream source, object value, Type type)
    {
        return RuntimeTypeModel.Default.Deserialize(source, value, type);
    }
}

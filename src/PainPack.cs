/*
 * Defines the data classes a model pack is read into and the loader for one pack file.
 * PainPack.Load deserializes the whole file with DataContractJsonSerializer, and JSON keys match
 * these field names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace PainMod
{
    [Serializable]
    public class PoseData
    {
        public float[] p, q, s;
    }

    [Serializable]
    public class BoneData
    {
        public string name;
        public int parent;
        public PoseData rest;
    }

    [Serializable]
    public class MeshData
    {
        public string name, texture;
        public float[] color;
        public float[] v, n, uv, bw;
        public int[] bi, tri;
    }

    [Serializable]
    public class FrameData
    {
        public PoseData[] bones;
    }

    [Serializable]
    public class ClipData
    {
        public string name;
        public float duration;
        public bool loop;
        public FrameData[] frames;
    }

    /// <summary>
    /// Holds one role's arrays of bones, meshes and clips, as stored under that role's key in a
    /// pack.
    /// </summary>
    [Serializable]
    public class ModelData
    {
        public BoneData[] bones;
        public MeshData[] meshes;
        public ClipData[] clips;
    }

    /// <summary>
    /// A model pack is one JSON object of role to model, read into the classes above.
    /// </summary>
    public static class PainPack
    {
        public static Dictionary<string, ModelData> Load(string path)
        {
            // Without UseSimpleDictionaryFormat, the serializer would expect the dictionary as a
            // list of key and value pairs instead of a plain JSON object whose keys are the roles.
            var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
            using (FileStream f = File.OpenRead(path))
                return (Dictionary<string, ModelData>)new DataContractJsonSerializer(typeof(Dictionary<string, ModelData>), settings).ReadObject(f);
        }
    }
}

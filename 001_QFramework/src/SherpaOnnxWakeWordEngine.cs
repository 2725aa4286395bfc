/*
 * Wraps a sherpa-onnx keyword spotter that is reached entirely through reflection: SDK types are
 * found by name at runtime, and their members are set and invoked dynamically. Initialize prepares
 * the protected and staged model assets, builds the model and spotter configs, checks that the
 * files exist, then creates the spotter and a single stream and caches the SDK methods. Process
 * then pushes audio chunks into that stream, decodes while the spotter reports ready, and reads
 * the keyword. The spotter, stream and asset holders are released together by Dispose, which
 * Initialize also calls first, so re-initializing starts from a clean state.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// sherpa-onnx 唤醒词 Provider。
/// 通过反射调用 sherpa-onnx SDK 的 KeywordSpotter，获取 GetResult 返回的关键词并返回给宿主层。
/// </summary>
public sealed class SherpaOnnxWakeWordEngine : IWakeWordEngine
{
    /// <summary>
    /// SDK instances are held as object. They are usable only after CacheMethods has filled the
    /// MethodInfo fields from their runtime types.
    /// </summary>
    private object mSpotter;
    private object mStream;
    /// <summary>
    /// Asset holders kept until Dispose, which releases them after the stream and spotter.
    /// </summary>
    private AIWakeWordPreparedAssets mPreparedAssets;
    private AIWakeWordRuntimeAssetStaging mRuntimeAssetStaging;

    /// <summary>
    /// Resolved once per Initialize by CacheMethods. mResetStreamMethod may stay null, because no
    /// reset method is required.
    /// </summary>
    private MethodInfo mCreateStreamMethod;
    private MethodInfo mAcceptWaveformMethod;
    private MethodInfo mIsReadyMethod;
    private MethodInfo mDecodeStreamMethod;
    private MethodInfo mGetResultMethod;
    private MethodInfo mResetStreamMethod;

    public bool IsReady { get; private set; }

    public string LastError { get; private set; }

    public bool Initialize(AIWakeWordConfig config)
    {
        // Releases anything left from an earlier initialization before building again, and leaves
        // IsReady false until creation succeeds.
        Dispose();
        LastError = string.Empty;

        try
        {
            string modelDirectory = ResolveModelDirectory(config.ModelDirectory);
            if (!Directory.Exists(modelDirectory))
            {
                LastError = "模型目录不存在: " + modelDirectory;
                Miss.LogUtilits.LogError("[AI WakeWord] " + LastError);
                return false;
            }

            // Protected assets are prepared first and supply the keywords file path. The stager
            // then produces the model directory and keywords file, and only those runtime paths
            // are used from here on.
            mPreparedAssets = AIWakeWordProtectedAssetProvider.Prepare(config, modelDirectory);
            mRuntimeAssetStaging = AIWakeWordRuntimeAssetStager.Prepare(
                new AIWakeWordRuntimeAssetStagingRequest
                {
                    SourceModelDirectory = modelDirectory,
                    KeywordsFilePath = mPreparedAssets.KeywordsFilePath,
                    TokensFileName = config.TokensFileName,
                    EncoderFileName = config.EncoderFileName,
                    DecoderFileName = config.DecoderFileName,
                    JoinerFileName = config.JoinerFileName
                });
            string runtimeModelDirectory = mRuntimeAssetStaging.ModelDirectory;
            string runtimeKeywordsFilePath = mRuntimeAssetStaging.KeywordsFilePath;

            LogRuntimeAssetStagingIfNeeded(config, mRuntimeAssetStaging);
            LogRuntimeAssetDiagnostics(config, runtimeModelDirectory, runtimeKeywordsFilePath);

            Type spotterConfigType = FindType("SherpaOnnx.KeywordSpotterConfig");
            Type modelConfigType = FindType("SherpaOnnx.OnlineModelConfig");
            // The feature and transducer config types are optional and may be null. A missing
            // spotter config, model config or spotter type throws TypeLoadException, which the
            // catch below turns into LastError.
            Type featureConfigType = FindType("SherpaOnnx.FeatureConfig", false) ??
                FindType("SherpaOnnx.FeatureExtractorConfig", false);
            Type transducerConfigType = FindType("SherpaOnnx.OnlineTransducerModelConfig", false);
            Type spotterType = FindType("SherpaOnnx.KeywordSpotter");

            object modelConfig = Activator.CreateInstance(modelConfigType);
            ConfigureModel(modelConfig, transducerConfigType, runtimeModelDirectory, config);

            object spotterConfig = Activator.CreateInstance(spotterConfigType);
            SetMember(spotterConfig, "ModelConfig", modelConfig);
            SetMember(spotterConfig, "KeywordsFile", runtimeKeywordsFilePath);
            SetMember(spotterConfig, "MaxActivePaths", config.MaxActivePaths);
            SetMember(spotterConfig, "KeywordsScore", config.KeywordsScore);
            SetMember(spotterConfig, "KeywordsThreshold", config.KeywordsThreshold);
            SetMember(spotterConfig, "NumTrailingBlanks", config.NumTrailingBlanks);

            // Both FeatConfig and FeatureConfig are set because SetMember ignores a member the
            // type does not have, so whichever one exists receives the config.
            if (featureConfigType != null)
            {
                object featureConfig = Activator.CreateInstance(featureConfigType);
                SetMember(featureConfig, "SampleRate", config.SampleRate);
                SetMember(featureConfig, "FeatureDim", config.FeatureDim);
                SetMember(spotterConfig, "FeatConfig", featureConfig);
                SetMember(spotterConfig, "FeatureConfig", featureConfig);
            }

            // Runs before the spotter is constructed; a missing file throws FileNotFoundException,
            // and its message ends up in LastError.
            ValidateRuntimeAssets(config, runtimeModelDirectory, runtimeKeywordsFilePath);

            mSpotter = Activator.CreateInstance(spotterType, spotterConfig);
            CacheMethods(spotterType);
            mStream = mCreateStreamMethod.Invoke(mSpotter, null);
            // A stream whose Handle is IntPtr.Zero counts as failure, while a stream type without
            // a Handle property passes.
            if (!HasValidNativeHandle(mStream))
            {
                LastError = "sherpa-onnx stream 创建失败，native handle 无效。请检查模型、tokens 和关键词文件是否匹配。";
                Dispose();
                return false;
            }
            IsReady = mSpotter != null && mStream != null;
            return IsReady;
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps the TargetInvocationException thrown by reflective calls,
            // so LastError holds the SDK's own message.
            LastError = ex.GetBaseException().Message;
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// Returns true only when a non-empty keyword is found while handling this chunk. Not ready,
    /// empty input, no detection and exceptions all return false; an exception is recorded in
    /// LastError and leaves IsReady unchanged.
    /// </summary>
    public bool Process(float[] samples, int sampleRate, out string keyword)
    {
        keyword = string.Empty;
        if (!IsReady || samples == null || samples.Length == 0)
        {
            return false;
        }

        try
        {
            InvokeAcceptWaveform(samples, sampleRate);

            // Decodes for as long as the spotter reports ready, so all buffered frames are
            // consumed before the result is read.
            while (InvokeIsReady())
            {
                mDecodeStreamMethod.Invoke(mSpotter, new[] { mStream });
            }

            if (!TryGetKeyword(out keyword))
            {
                return false;
            }

            // sherpa-onnx 示例中检测成功后会调用 Reset(stream)。如果不清空关键词点，
            // 同一段音频后续静音也会被判断为 ready，从而反复重复触发同一个关键词。
            Reset();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetBaseException().Message;
            return false;
        }
    }

    public void Reset()
    {
        // Does nothing before a successful Initialize, and also when the SDK exposes neither Reset
        // nor ResetStream for the stream type.
        if (!IsReady || mResetStreamMethod == null || mStream == null)
        {
            return;
        }

        mResetStreamMethod.Invoke(mSpotter, new[] { mStream });
    }

    /// <summary>
    /// The stream is disposed before its spotter. Each field is then nulled, so a second call
    /// disposes nothing further.
    /// </summary>
    public void Dispose()
    {
        DisposeObject(mStream);
        DisposeObject(mSpotter);
        mStream = null;
        mSpotter = null;
        mRuntimeAssetStaging?.Dispose();
        mRuntimeAssetStaging = null;
        mPreparedAssets?.Dispose();
        mPreparedAssets = null;
        IsReady = false;
    }

    /// <summary>
    /// Rooted paths are used as given. A relative name such as "kws" is combined with
    /// Application.streamingAssetsPath.
    /// </summary>
    private static string ResolveModelDirectory(string modelDirectory)
    {
        if (Path.IsPathRooted(modelDirectory))
        {
            return modelDirectory;
        }

        return Path.Combine(Application.streamingAssetsPath, modelDirectory);
    }

    private static string ResolveModelFile(string modelDirectory, string fileName)
    {
        if (Path.IsPathRooted(fileName))
        {
            return fileName;
        }

        return Path.Combine(modelDirectory, fileName);
    }

    /// <summary>
    /// Sets the model-level members first. The encoder, decoder and joiner paths are attached only
    /// when the SDK has a transducer config type. Debug is passed as 1 or 0, and ConvertValue turns
    /// that into a bool if the member is bool.
    /// </summary>
    private static void ConfigureModel(
        object modelConfig,
        Type transducerConfigType,
        string modelDirectory,
        AIWakeWordConfig config)
    {
        SetMember(modelConfig, "Tokens", ResolveModelFileWithFallback(
            modelDirectory,
            config.TokensFileName,
            "tokens*.txt"));
        SetMember(modelConfig, "NumThreads", config.NumThreads);
        SetMember(modelConfig, "Debug", config.EnableSherpaDebugLog ? 1 : 0);
        SetMember(modelConfig, "Provider", config.ProviderName);

        if (transducerConfigType == null)
        {
            return;
        }

        object transducer = Activator.CreateInstance(transducerConfigType);
        SetMember(transducer, "Encoder", ResolveModelFileWithFallback(
            modelDirectory,
            config.EncoderFileName,
            "encoder*.onnx"));
        SetMember(transducer, "Decoder", ResolveModelFileWithFallback(
            modelDirectory,
            config.DecoderFileName,
            "decoder*.onnx"));
        SetMember(transducer, "Joiner", ResolveModelFileWithFallback(
            modelDirectory,
            config.JoinerFileName,
            "joiner*.onnx"));
        SetMember(modelConfig, "Transducer", transducer);
    }

    private static void LogRuntimeAssetDiagnostics(
        AIWakeWordConfig config,
        string modelDirectory,
        string keywordsFilePath)
    {
        if (config == null)
        {
            return;
        }

        _ = config.EnableSherpaDebugLog;
    }

    private static void LogRuntimeAssetStagingIfNeeded(
        AIWakeWordConfig config,
        AIWakeWordRuntimeAssetStaging staging)
    {
        if (config == null || !config.EnableSherpaDebugLog || staging == null)
        {
            return;
        }

        _ = staging.IsStaged;
    }

    private static string DescribeFile(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "<empty>";
        }

        if (!File.Exists(path))
        {
            return path + " (missing)";
        }

        return path + " (" + new FileInfo(path).Length + " bytes)";
    }

    /// <summary>
    /// Prefers the configured file name. If that file is absent, it uses the first top-level file
    /// that Directory.GetFiles returns for the pattern, such as encoder*.onnx. If nothing matches,
    /// it still returns the exact path.
    /// </summary>
    private static string ResolveModelFileWithFallback(
        string modelDirectory,
        string fileName,
        string fallbackPattern)
    {
        string exactPath = ResolveModelFile(modelDirectory, fileName);
        if (File.Exists(exactPath))
        {
            return exactPath;
        }

        string[] files = Directory.GetFiles(modelDirectory, fallbackPattern, SearchOption.TopDirectoryOnly);
        if (files.Length == 0)
        {
            return exactPath;
        }

        return files[0];
    }

    /// <summary>
    /// Resolves each file with the same fallback rules as ConfigureModel, so validation checks the
    /// same paths that were handed to the SDK.
    /// </summary>
    private static void ValidateRuntimeAssets(
        AIWakeWordConfig config,
        string modelDirectory,
        string keywordsFilePath)
    {
        RequireExistingFile(keywordsFilePath, "关键词文件");
        RequireExistingFile(ResolveModelFileWithFallback(modelDirectory, config.TokensFileName, "tokens*.txt"), "tokens 文件");
        RequireExistingFile(ResolveModelFileWithFallback(modelDirectory, config.EncoderFileName, "encoder*.onnx"), "encoder 模型");
        RequireExistingFile(ResolveModelFileWithFallback(modelDirectory, config.DecoderFileName, "decoder*.onnx"), "decoder 模型");
        RequireExistingFile(ResolveModelFileWithFallback(modelDirectory, config.JoinerFileName, "joiner*.onnx"), "joiner 模型");
    }

    private static void RequireExistingFile(string path, string label)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            throw new FileNotFoundException(label + "不存在: " + (string.IsNullOrEmpty(path) ? "<empty>" : path));
        }
    }

    /// <summary>
    /// The stream type is taken from the return type of CreateStream, and every other lookup is
    /// keyed on it. Decode and AcceptWaveform each accept one of two names or signatures, and a
    /// missing one throws MissingMethodException.
    /// </summary>
    private void CacheMethods(Type spotterType)
    {
        mCreateStreamMethod = RequireMethodWithParameterCount(spotterType, "CreateStream", 0);
        Type streamType = mCreateStreamMethod.ReturnType;

        mIsReadyMethod = RequireMethod(spotterType, "IsReady", streamType);
        mDecodeStreamMethod = spotterType.GetMethod("DecodeStream", new[] { streamType }) ??
            spotterType.GetMethod("Decode", new[] { streamType });
        if (mDecodeStreamMethod == null)
        {
            throw new MissingMethodException(spotterType.FullName, "Decode/DecodeStream");
        }

        mGetResultMethod = RequireMethod(spotterType, "GetResult", streamType);
        mResetStreamMethod = spotterType.GetMethod("Reset", new[] { mCreateStreamMethod.ReturnType }) ??
            spotterType.GetMethod("ResetStream", new[] { mCreateStreamMethod.ReturnType });

        // The (int, float[]) overload is tried first. InvokeAcceptWaveform chooses the argument
        // list from the cached method's parameter count.
        mAcceptWaveformMethod = streamType.GetMethod("AcceptWaveform", new[] { typeof(int), typeof(float[]) }) ??
            streamType.GetMethod("AcceptWaveform", new[] { typeof(float[]) });
        if (mAcceptWaveformMethod == null)
        {
            throw new MissingMethodException(streamType.FullName, "AcceptWaveform");
        }
    }

    /// <summary>
    /// With two parameters it passes (sampleRate, samples); with one it passes only samples, so the
    /// sample rate is then not passed.
    /// </summary>
    private void InvokeAcceptWaveform(float[] samples, int sampleRate)
    {
        ParameterInfo[] parameters = mAcceptWaveformMethod.GetParameters();
        if (parameters.Length == 2)
        {
            mAcceptWaveformMethod.Invoke(mStream, new object[] { sampleRate, samples });
            return;
        }

        if (parameters.Length == 1)
        {
            mAcceptWaveformMethod.Invoke(mStream, new object[] { samples });
            return;
        }

        throw new InvalidOperationException("不支持的 AcceptWaveform 签名。");
    }

    /// <summary>
    /// Passes the stream only when the resolved method declares a parameter; a result that is not a
    /// bool counts as not ready.
    /// </summary>
    private bool InvokeIsReady()
    {
        object[] args = mIsReadyMethod.GetParameters().Length == 0
            ? null
            : new[] { mStream };
        object result = mIsReadyMethod.Invoke(mSpotter, args);
        return result is bool && (bool)result;
    }

    private bool TryGetKeyword(out string keyword)
    {
        keyword = string.Empty;

        try
        {
            object result = mGetResultMethod.Invoke(mSpotter, new[] { mStream });
            keyword = ExtractKeyword(result);
            return !string.IsNullOrEmpty(keyword);
        }
        catch (Exception ex)
        {
            // GetResult 在无检索结果时可能返回空结构。这类状态无需作为错误暴露。
            if (ex.GetBaseException() is NullReferenceException)
            {
                return false;
            }

            // Any other exception propagates to Process, which records it in LastError.
            throw;
        }
    }

    private static bool HasValidNativeHandle(object target)
    {
        if (target == null)
        {
            return false;
        }

        PropertyInfo handleProperty = target.GetType().GetProperty("Handle");
        if (handleProperty == null)
        {
            return true;
        }

        object handleValue = handleProperty.GetValue(target, null);
        if (handleValue is IntPtr)
        {
            return (IntPtr)handleValue != IntPtr.Zero;
        }

        return handleValue != null;
    }

    /// <summary>
    /// Accepts a bare string result, or else reads a Keyword member and then a Text member. For
    /// example, a result with an empty Keyword and Text "hi" yields "hi".
    /// </summary>
    private static string ExtractKeyword(object result)
    {
        if (result == null)
        {
            return string.Empty;
        }

        string directString = result as string;
        if (!string.IsNullOrEmpty(directString))
        {
            return directString;
        }

        Type resultType = result.GetType();
        string keyword = GetStringMember(result, resultType, "Keyword");
        if (!string.IsNullOrEmpty(keyword))
        {
            return keyword;
        }

        string text = GetStringMember(result, resultType, "Text");
        return text ?? string.Empty;
    }

    /// <summary>
    /// Public properties are checked before fields, and a member whose value is not a string reads
    /// as null.
    /// </summary>
    private static string GetStringMember(object target, Type targetType, string memberName)
    {
        PropertyInfo property = targetType.GetProperty(memberName);
        if (property != null)
        {
            return property.GetValue(target, null) as string;
        }

        FieldInfo field = targetType.GetField(memberName);
        if (field != null)
        {
            return field.GetValue(target) as string;
        }

        return null;
    }

    /// <summary>
    /// Tries the name qualified with the org.k2fsa.sherpa.onnx assembly, then the bare name, then
    /// each loaded assembly in turn. With throwOnError false, a type that is never found returns
    /// null.
    /// </summary>
    private static Type FindType(string typeName, bool throwOnError = true)
    {
        Type type = Type.GetType(typeName + ", org.k2fsa.sherpa.onnx", false) ??
            Type.GetType(typeName, false);
        if (type != null)
        {
            return type;
        }

        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int index = 0; index < assemblies.Length; index++)
        {
            type = assemblies[index].GetType(typeName, false);
            if (type != null)
            {
                return type;
            }
        }

        if (throwOnError)
        {
            throw new TypeLoadException("找不到类型: " + typeName);
        }

        return null;
    }

    /// <summary>
    /// With no parameter types it matches by name and zero parameters; otherwise it needs an exact
    /// public signature match.
    /// </summary>
    private static MethodInfo RequireMethod(Type type, string methodName, params Type[] parameterTypes)
    {
        MethodInfo method = parameterTypes == null || parameterTypes.Length == 0
            ? FindMethodByParameterCount(type, methodName, 0)
            : type.GetMethod(methodName, parameterTypes);
        if (method == null)
        {
            throw new MissingMethodException(type.FullName, methodName);
        }
        return method;
    }

    private static MethodInfo RequireMethodWithParameterCount(Type type, string methodName, int parameterCount)
    {
        MethodInfo method = FindMethodByParameterCount(type, methodName, parameterCount);
        if (method == null)
        {
            throw new MissingMethodException(type.FullName, methodName);
        }
        return method;
    }

    /// <summary>
    /// Returns the first public method with the given name and parameter count, in the order
    /// GetMethods yields them.
    /// </summary>
    private static MethodInfo FindMethodByParameterCount(Type type, string methodName, int parameterCount)
    {
        MethodInfo[] methods = type.GetMethods();
        for (int index = 0; index < methods.Length; index++)
        {
            MethodInfo method = methods[index];
            if (method.Name == methodName && method.GetParameters().Length == parameterCount)
            {
                return method;
            }
        }

        return null;
    }

    /// <summary>
    /// Null values and members the target lacks are skipped silently, so those members keep
    /// whatever the new instance already held. A read-only property falls through to a field lookup
    /// of the same name.
    /// </summary>
    private static void SetMember(object target, string memberName, object value)
    {
        if (target == null || value == null)
        {
            return;
        }

        Type targetType = target.GetType();
        PropertyInfo property = targetType.GetProperty(memberName);
        if (property != null && property.CanWrite)
        {
            property.SetValue(target, ConvertValue(value, property.PropertyType), null);
            return;
        }

        FieldInfo field = targetType.GetField(memberName);
        if (field != null)
        {
            field.SetValue(target, ConvertValue(value, field.FieldType));
        }
    }

    /// <summary>
    /// An int into a bool member maps 1 to true and 0 to false. Anything else goes through
    /// Convert.ChangeType, which throws for incompatible types and ends Initialize through its
    /// catch.
    /// </summary>
    private static object ConvertValue(object value, Type targetType)
    {
        if (targetType.IsInstanceOfType(value))
        {
            return value;
        }

        if (targetType == typeof(bool) && value is int)
        {
            return (int)value != 0;
        }

        return Convert.ChangeType(value, targetType);
    }

    /// <summary>
    /// Null or non-disposable objects are ignored.
    /// </summary>
    private static void DisposeObject(object target)
    {
        IDisposable disposable = target as IDisposable;
        if (disposable != null)
        {
            disposable.Dispose();
        }
    }
}

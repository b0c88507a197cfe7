/*
 * Drives the startup update flow of a Unity client. It builds a bare UI camera and canvas, reads
 * the packaged and sandbox version files, and asks the update server for the latest version. It
 * then downloads changed resources into the persistent-data sandbox, loads the client assembly and
 * hands control to its Driver component. Init runs first, then BeginCheckServerVersion, which goes
 * either straight to ResourceCheckUpdate or through a platform check (the Android SDK callback or
 * PcCheckUpdate) that also ends there; ResourceCheckUpdate then calls BeginClient. Version data is
 * shared through Global.Dic, and file reads go through the single m_www field, which
 * ReadSimpleConfig and ReadBytes consume and dispose, so one request is in flight at a time.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System;
using System.Text.RegularExpressions;
using System.Net;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Lives on one GameObject for the whole update screen. Once the client assembly has started, it
/// destroys that object along with the UI it created.
/// </summary>
internal class UpdateWorker : MonoBehaviour
{
    /// <summary>
    /// Address opened by the OK button of the iOS whole-package prompt in ResourceCheckUpdate.
    /// </summary>
    private const string iOSUpdateAddress = "https://itunes.apple.com/cn/app/idYOUR_APP_ID?l=zh&ls=1&mt=8";

    /// <summary>
    /// Scene objects created in Awake and torn down by DestorySelf after the client starts.
    /// </summary>
    private GameObject m_eventSystemGo = null;
    private Camera m_uiCamera = null;
    private GameObject m_rootCanvasGo = null;

    /// <summary>
    /// Widgets found inside the instantiated PanelUpdate prefab in Init. They stay null until that
    /// prefab loads, and Update does nothing while m_txtTotalProgress is null.
    /// </summary>
    private Image m_imgProgress = null;
    private Text m_txtTotalDetailProgress = null;
    private Text m_txtTotalProgress = null;
    private Text m_txtProgress = null;
    private Text m_txtMsg = null;
    private Image m_imgLoading = null;
    private Text m_txtVersion = null;
    private GameObject m_panelTip = null;

    /// <summary>
    /// Real time at Awake. DllClientStart and Update use it to keep the update screen up until at
    /// least three seconds after startup.
    /// </summary>
    private float m_startup_time = 0;

    /// <summary>
    /// 当前下载状态
    /// </summary>
    private DownloadState m_downloadState;
    private bool m_stopDownload = false;

    void Awake()
    {
        m_startup_time = Time.realtimeSinceStartup;

        m_stopDownload = false;
        // Shared by the tip panel callbacks and the coroutines that poll it: those coroutines set
        // WaitChoosen, show a panel and spin until a button moves the state to AgreeDownload or
        // DenyDownload.
        m_downloadState = DownloadState.WaitChoosen;
        // Keeps the screen from dimming during long downloads.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        // Input modules on a fresh EventSystem let the tip panel buttons receive clicks and
        // touches.
        m_eventSystemGo = new GameObject("EventSystem");
        m_eventSystemGo.AddComponent<StandaloneInputModule>();
        m_eventSystemGo.AddComponent<TouchInputModule>();

        m_uiCamera = new GameObject("UICamera").AddComponent<Camera>();
        m_uiCamera.clearFlags = CameraClearFlags.Depth;
        m_uiCamera.orthographic = true;
        m_uiCamera.clearFlags = CameraClearFlags.SolidColor;
        m_uiCamera.backgroundColor = Color.black;
        // Near and far planes straddle zero, so the canvas placed at planeDistance 0 stays inside
        // the clip range.
        m_uiCamera.nearClipPlane = -100;
        m_uiCamera.farClipPlane = 100;
        // Depth 10 draws this camera above cameras with a lower depth.
        m_uiCamera.depth = 10;
        // Taller screens get a larger orthographic size. At 4:3 the rate is 1.333 and the size is
        // 15 / 1.333 = 11.25; at 16:9 the rate is 1.778, so the fixed 10 is used.
        float rate = 1.0f * Screen.width / Screen.height;
        if (rate < 1.5f)
        {
            m_uiCamera.orthographicSize = 15.0f / rate;
        }
        else
        {
            m_uiCamera.orthographicSize = 10.0f;
        }

        // Root canvas rendered through the UI camera; every loaded prefab is parented here.
        m_rootCanvasGo = new GameObject("UGUIRootCanvas");
        m_rootCanvasGo.layer = LayerMask.NameToLayer("UI");
        Canvas rootCanvas = m_rootCanvasGo.AddComponent<Canvas>();
        rootCanvas.renderMode = RenderMode.ScreenSpaceCamera;
        rootCanvas.worldCamera = m_uiCamera;
        rootCanvas.pixelPerfect = true;
        rootCanvas.planeDistance = 0;
        CanvasScaler scaler = m_rootCanvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Scales against a 720x1280 portrait reference in Expand mode, so the whole reference area
        // stays visible at any aspect ratio.
        scaler.referenceResolution = new Vector2(720, 1280);
        scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        // The raycaster lets the EventSystem hit buttons on this canvas.
        m_rootCanvasGo.AddComponent<GraphicRaycaster>();
    }

    void Start()
    {
        // Init runs as a coroutine because every file, whether packaged or in the sandbox, is read
        // through WWW and must be awaited.
        StartCoroutine(Init());
    }

    /// <summary>
    /// The one request the read helpers act on. ReadSimpleConfig and ReadBytes read it, dispose it
    /// and set it to null, and Update shows its progress.
    /// </summary>
    private WWW m_www = null;
    /// <summary>
    /// Status line shown by Update, written by LogUser and LogError.
    /// </summary>
    private string m_msg;

    private IEnumerator Init()
    {
        // The background atlas and panel load first so something is on screen while the version
        // files are read. Their requests are kept in m_uiResList and unloaded together later.
        WWW www = BeginLoadResource("Atlas/UpdateWorkerBg.assetbundle");
        m_uiResList.Add(www);
        yield return www;

        AssetBundle bgAtlasBundle = www.assetBundle;
        WWW wwwRoot = BeginLoadResource("UI/Update/PanelUpdateBg.assetbundle");
        m_uiResList.Add(wwwRoot);
        yield return wwwRoot;

        UnityEngine.Object bgObj = wwwRoot.assetBundle.LoadAsset("PanelUpdateBg");
        if (bgObj)
        {
            GameObject bgGo = Instantiate(bgObj) as GameObject;
            if (bgGo)
            {
                bgGo.transform.SetParent(m_rootCanvasGo.transform, false);
            }
        }
        // Yields one frame after the background is added.
        yield return 0;

        // GameDefine.txt is read from the package, never the sandbox. It supplies the package
        // version, big version, identifier and update URL.
        m_www = BeginLoadFromApp("VersionInfo/GameDefine.txt");
        yield return m_www;
        // Yielding the WWW waits for it; this loop then waits frame by frame while the request is
        // neither done nor failed. The same pattern follows every load below.
        while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
        {
            yield return null;
        }

        Dictionary<string, string> gameDefineDic = (string.IsNullOrEmpty(m_www.error)) ? ReadSimpleConfig() : null ;
        if (gameDefineDic != null)
        {
            Global.appVersion = TryGetValue(gameDefineDic, "Version");
            Global.Dic["LocalBigVersion"] = TryGetValue(gameDefineDic, "BigVersion");
            Global.Dic["GameDefineIdentifer"] = TryGetValue(gameDefineDic, "Identifer");
            Global.Dic["UpdateUrl"] = TryGetValue(gameDefineDic, "UpdateUrl");
        }
        else
        {
            Global.appVersion = "0.0.0.0";
            Global.Dic["LocalBigVersion"] = "0";
            Global.Dic["GameDefineIdentifer"] = "";
            Global.Dic["UpdateUrl"] = "";
        }
        LogDebug("更新地址:" + Global.Dic["UpdateUrl"]);
        LogDebug("包内版本号:" + Global.appVersion);
        LogDebug("包内大包版本号:" + Global.Dic["LocalBigVersion"]);

        // AppVersion.txt records which package version last wrote the sandbox. If it is missing,
        // unreadable or names another version, every sandbox folder is cleared.
        if (SdExists(InfoDir + "AppVersion.txt"))
        {
            m_www = BeginLoadFromSd(InfoDir+"AppVersion.txt");
            yield return m_www;
            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }
            Dictionary<string, string> sdVersionDic = ReadSimpleConfig();
            if (sdVersionDic != null && sdVersionDic.Count > 0)
            {
                string sdVersion = TryGetValue(sdVersionDic, "Version");
                // Kept in Global.Dic so PcCheckUpdate can tell whether the sandbox came from
                // another package version.
                Global.Dic["SdAppVersion"] = sdVersion;
                LogDebug("资源版本版本号:"+sdVersion);
                //更新包版本变化时，清空下载目录及版本信息
                if (string.IsNullOrEmpty(sdVersion) || sdVersion != Global.appVersion)
                {
                    SdClear();
                }
            }
            else
            {
                SdClear();
            }
        }
        else
        {
            LogDebug("资源版本版本号:首次打开");
            SdClear();
        }

        // CurrentVersion.txt holds the resource version last fully installed. Without it the
        // package version is used, and an unreadable file also clears the sandbox.
        if (SdExists(InfoDir+"CurrentVersion.txt"))
        {
            m_www = BeginLoadFromSd(InfoDir + "CurrentVersion.txt");
            yield return m_www;
            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }
            Dictionary<string, string> currentVersionDic = ReadSimpleConfig();
            if (currentVersionDic != null && currentVersionDic.Count > 0)
            {
                Global.currentVersion = TryGetValue(currentVersionDic, "Version");
                LogDebug("当前版本号:" + Global.currentVersion);
            }
            else
            {
                SdClear();
                Global.currentVersion = Global.appVersion;
            }
        }
        else
        {
            Global.currentVersion = Global.appVersion;
            LogDebug("当前版本号:首次打开," + Global.currentVersion);
        }

        // FileList.txt maps relative paths to CRC strings, and the sandbox copy wins over the
        // packaged one. Entries with a third field are also collected into outsideDic, which
        // ResourceCheckUpdate skips when diffing.
        Dictionary<string, string> outsideDic = new Dictionary<string, string>();
        if (SdExists(InfoDir + "FileList.txt"))
        {
            m_www = BeginLoadFromSd(InfoDir + "FileList.txt");
        }
        else
        {
            m_www = BeginLoadFromApp(InfoDir + "FileList.txt");
        }
        yield return m_www;
        while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
        {
            yield return null;
        }
        Global.Dic["LocalVersionDic"] = ReadSimpleConfig(outsideDic);
        Global.Dic["OutsideDic"] = outsideDic;

        // FileSize.txt maps the same paths to byte counts, used for the download total and
        // progress.
        if (SdExists(InfoDir + "FileSize.txt"))
        {
            m_www = BeginLoadFromSd(InfoDir + "FileSize.txt");
        }
        else
        {
            m_www = BeginLoadFromApp(InfoDir + "FileSize.txt");
        }
        yield return m_www;
        while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
        {
            yield return null;
        }
        Global.Dic["LocalFileSizeDic"] = ReadSimpleConfig();

        WWW wwwAtlas = BeginLoadResource("Atlas/UpdateWorker.assetbundle");
        m_uiResList.Add(wwwAtlas);
        yield return wwwAtlas;

        AssetBundle atlasBundle = wwwAtlas.assetBundle;
        Texture2D alphaTex = null;
        // The shader and the null alpha texture are passed to DealImageEtc for matching images in
        // the panel.
        Shader etcShader = Shader.Find("Sprites/Default");

        // Loaded with no_version true, so even a web player build adds no timestamp query to the
        // font URL.
        WWW fnt = BeginLoadResource("Font/Normal.assetbundle",true);
        m_uiResList.Add(fnt);
        yield return fnt;

        AssetBundle fontBundle = fnt.assetBundle;

        WWW wwwPanel = BeginLoadResource("UI/Update/PanelUpdate.assetbundle");
        m_uiResList.Add(wwwPanel);
        yield return wwwPanel;

        LogDebug("初始化PanelUpdate: 1");
        UnityEngine.Object obj = wwwPanel.assetBundle.LoadAsset("PanelUpdate");
        if ( obj )
        {
            GameObject go = Instantiate(obj) as GameObject;
            if ( go )
            {
                DealImageEtc(go, etcShader, alphaTex);
                LogDebug("初始化PanelUpdate: 2");
                Transform panel = go.transform;
                panel.SetParent(m_rootCanvasGo.transform, false);
                // Child paths are fixed; a prefab missing any of them throws here and stops Init.
                m_imgProgress = panel.Find("imgPgBar/imgProgress").GetComponent<Image>();
                m_txtProgress = panel.Find("imgPgBar/txtProgress").GetComponent<Text>();
                m_txtMsg = panel.Find("txtMsg").GetComponent<Text>();
                m_imgLoading = panel.Find("imgLoading").GetComponent<Image>();
                m_txtTotalProgress = panel.Find("txtTotalProgress").GetComponent<Text>();
                m_txtTotalDetailProgress = panel.Find("txtTotalDetailProgress").GetComponent<Text>();
                m_txtVersion = panel.Find("txtVersion").GetComponent<Text>();
                m_panelTip = panel.Find("PanelTip").gameObject;
                // The tip panel and loading spinner start hidden; ShowTipPanel and Update turn
                // them on.
                m_panelTip.SetActive(false);
                m_imgLoading.gameObject.SetActive(false);
            }
        }

        // The bar grows by its x scale from 0 to 1, and Update drives it from request progress.
        m_imgProgress.rectTransform.localScale = new Vector3(0, 1, 1);

        m_txtProgress.text = "";
        m_txtTotalProgress.text = "";
        m_txtTotalDetailProgress.text = "";
        m_txtMsg.text = "";
        m_txtVersion.text = "";

        // Unload(false) drops each bundle's file data but keeps objects already instantiated from
        // it, so the panel stays intact after the requests are disposed.
        for (int i = 0; i < m_uiResList.Count; i++)
        {
            m_uiResList[i].assetBundle.Unload(false);
            m_uiResList[i].Dispose();
        }
        m_uiResList.Clear();

        // An optional sandbox file can switch to the Prepare version keys. This happens only when
        // CRC32String of its code value matches the same constant the debug keypad in OnGUI
        // checks, and its debug value is true in any letter case.
        if (SdExists("hacker.txt"))
        {
            m_www = BeginLoadFromSd("hacker.txt");
            yield return m_www;
            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }
            Dictionary<string, string> debugConfigDic = ReadSimpleConfig();
            if (debugConfigDic != null && debugConfigDic.Count > 0)
            {
                string value = TryGetValue(debugConfigDic, "code");
                if (CRC32String(Encoding.UTF8.GetBytes(value)) == "2354B6BC")
                {
                    value = TryGetValue(debugConfigDic, "debug");
                    if (value != null && value.ToLower() == "true")
                    {
                        m_useDebugUpdateVersion = true;
                    }
                }
            }
        }

        // Holding five touches, or A, D and G together, at this moment opens the debug menu
        // instead of checking. The check then starts from the menu's exit button.
        if (Input.touchCount >= 5 || (Input.GetKey(KeyCode.A) && Input.GetKey(KeyCode.D) && Input.GetKey(KeyCode.G)))
        {
            m_debuging = true;
        }
        else
        {
            StartCoroutine(BeginCheckServerVersion());
        }
    }

    /// <summary>
    /// 检查服务器最新版本
    /// </summary>
    private IEnumerator BeginCheckServerVersion()
    {
        // Shows the current resource version before the server is asked.
        if (m_txtVersion != null)
        {
            m_txtVersion.text = "当前版本：" + Global.currentVersion;
        }

        string updateUrl = Global.Dic["UpdateUrl"].ToString();

        // When skipping, or with no update URL, the server values mirror the local ones, so
        // NeedUpdate and NeedPackageUpdate both come out false.
        if (m_debugSkipUpdate || string.IsNullOrEmpty(updateUrl))
        {
            Global.Dic["ServerVersion"] = Global.currentVersion;
            Global.Dic["ServerBigVersion"] = Global.Dic["LocalBigVersion"];
            Global.Dic["ServerAppVersion"] = Global.appVersion;
        }
        else
        {
            Dictionary<string, string> versionDic = null;

            LogUser("检查版本更新...");
            // The timestamp query makes each URL distinct, so a cache cannot return an old
            // Version.txt.
            IEnumerator enumerator = BeginSafeDownload(updateUrl + "Version.txt?id=" + GetTimeStamp(),
                    (Dictionary<string, string> dic) => { return ReadSimpleConfig(); },
                    null,
                    null
                );
            // BeginSafeDownload is driven by hand: each MoveNext advances it one step, and Current
            // becomes a dictionary only at its final yield. The WWW objects and nulls yielded
            // while waiting fail the as cast, so the loop carries on one frame at a time.
            while (versionDic == null)
            {
                enumerator.MoveNext();
                versionDic = enumerator.Current as Dictionary<string, string>;
                yield return null;
            }

            // With m_useDebugUpdateVersion set, PrepareVersion and PrepareBigVersion are read in
            // place of Version and BigVersion. AppVersion is read the same way in both cases.
            Global.Dic["ServerVersion"] = TryGetValue(versionDic, m_useDebugUpdateVersion ? "PrepareVersion" : "Version");
            Global.Dic["ServerBigVersion"] = TryGetValue(versionDic, m_useDebugUpdateVersion ? "PrepareBigVersion": "BigVersion");
            Global.Dic["ServerAppVersion"] = TryGetValue(versionDic, "AppVersion");
            
        }
        LogDebug("最新版本号：" + Global.Dic["ServerVersion"]);
        LogDebug("最新大包版本号：" + Global.Dic["ServerBigVersion"]);

        if (CompareVersion(Global.appVersion, Global.Dic["ServerVersion"]) > 0)
        {
            Global.Dic["ServerVersion"] = Global.currentVersion;
            Global.Dic["ServerBigVersion"] = Global.Dic["LocalBigVersion"];
            LogDebug("包内版本号大于最新版本号：ServerVersion改为" + Global.currentVersion);
        }


        //Logic
        if (NeedUpdate())
        {
            // The server file list and sizes come from a folder named after the server version
            // under the update URL.
            string serverVersion = Global.Dic["ServerVersion"].ToString();

            Dictionary<string, string> outsideDic = new Dictionary<string, string>();
            Dictionary<string, string> svrFileListDic = null;
            // ReadSimpleConfig(dic) fills outsideDic from entries with a third field while it
            // builds the list.
            IEnumerator enumerator = BeginSafeDownload((updateUrl + serverVersion + "/" + InfoDir + "FileList.txt?id=" + GetTimeStamp()),
                 (Dictionary<string, string> dic) => { return ReadSimpleConfig(dic); },
                 null,
                 outsideDic);
            while (svrFileListDic == null)
            {
                enumerator.MoveNext();
                svrFileListDic = enumerator.Current as Dictionary<string, string>;
                yield return null;
            }
            Global.Dic["ServerVersionDic"] = svrFileListDic;
            Global.Dic["OutsideDic"] = outsideDic;


            Dictionary<string, string> fileSizeDic = null;
            enumerator = BeginSafeDownload((updateUrl + serverVersion + "/" + InfoDir + "FileSize.txt?id=" + GetTimeStamp()),
                 (Dictionary<string, string> dic) => { return ReadSimpleConfig(); },
                 null,
                 null);
            while (fileSizeDic == null)
            {
                enumerator.MoveNext();
                fileSizeDic = enumerator.Current as Dictionary<string, string>;
                yield return null;
            }
            Global.Dic["ServerFileSizeDic"] = fileSizeDic;
        }
        else
        {
            // With no resource update, the local lists stand in for the server lists, so later
            // steps compare equal sets.
            Global.Dic["ServerVersionDic"] = Global.Dic["LocalVersionDic"];
            Global.Dic["ServerFileSizeDic"] = Global.Dic["LocalFileSizeDic"];
        }

        // An empty ServerAppVersion, or a package older than it, goes through a platform check:
        // the SDK check on Android, whose AndroidCheckUpdate callback later starts
        // ResourceCheckUpdate, and PcCheckUpdate elsewhere. Otherwise resources are checked at
        // once.
        if (string.IsNullOrEmpty(Global.Dic["ServerAppVersion"] as string)
            || CompareVersion(Global.appVersion, Global.Dic["ServerAppVersion"]) < 0)
        {
            LogDebug(string.Format("包内AppVersion({0})<发行AppVersion({1}), 启动FnSdkCheckUpdate", Global.appVersion, Global.Dic["ServerAppVersion"]));
            if (Application.platform == RuntimePlatform.Android)
                FnSdkCheckUpdate();
            else
                PcCheckUpdate();
        }
        else
        {
            LogDebug(string.Format("包内AppVersion({0})>=发行AppVersion({1}), 跳过FnSdkCheckUpdate", Global.appVersion, Global.Dic["ServerAppVersion"]));
            StartCoroutine(ResourceCheckUpdate());
        }
    }

    private void BeginClient()
    {
        StartCoroutine(DllClientStart());
    }

    #region Auxiliary Method

    /// <summary>
    /// A resource update is needed only when no big-version change is pending, the server version
    /// is not empty and it differs from the current one. A pending big-version change returns
    /// false, so it never triggers a resource download.
    /// </summary>
    private bool NeedUpdate()
    {
        string serverVersion = Global.Dic["ServerVersion"].ToString();
        if (NeedPackageUpdate())
        {
            return false;
        }
        return Global.currentVersion != serverVersion 
            && !string.IsNullOrEmpty(serverVersion);
    }


    /// <summary>
    /// 版本号按各段数字比较（1.0.0.10大于1.0.0.9），不是版本号时按字符串比较
    /// </summary>
    static int CompareVersion(string version, object other)
    {
        Version v1, v2;
        if (Version.TryParse(version, out v1) && Version.TryParse(other as string, out v2))
        {
            return v1.CompareTo(v2);
        }
        return version.CompareTo(other);
    }

    /// <summary>
    /// True only when both big versions are known and they differ; an empty value on either side
    /// counts as no change.
    /// </summary>
    private bool NeedPackageUpdate()
    {
        string currentBigVersion = Global.Dic["LocalBigVersion"].ToString();
        string serverBigVersion = Global.Dic["ServerBigVersion"].ToString();
        return !string.IsNullOrEmpty(currentBigVersion)
            && !string.IsNullOrEmpty(serverBigVersion)
            && currentBigVersion != serverBigVersion;
    }

    #endregion

    /// <summary>
    /// 资源下载逻辑流程
    /// </summary>
    /// <returns>The check update.</returns>
    private IEnumerator ResourceCheckUpdate(Dictionary<string, string> serverVersionDic = null)
    {
        // m_totalProgress is a coarse stage percentage: 10 after start, 25 with sizes, 35 after
        // diffing, 40 to 98 while downloading and 100 when done. Update adds up to 60 points of
        // byte progress during the download stage.
        m_totalProgress = 0;
        string updateUrl = Global.Dic["UpdateUrl"].ToString();
        Dictionary<string, string> localVersionDic = Global.Dic["LocalVersionDic"] as Dictionary<string, string>;

        Dictionary<string, string> outsideDic = Global.Dic.ContainsKey("OutsideDic") ? Global.Dic["OutsideDic"] as Dictionary<string, string> : null;
        string serverVersion = Global.Dic["ServerVersion"].ToString();

        // PcCheckUpdate passes its own list; otherwise the list set by BeginCheckServerVersion is
        // used.
        if (serverVersionDic == null)
        {
            serverVersionDic = Global.Dic["ServerVersionDic"] as Dictionary<string, string>;
        }

        //记录当前App版本
        SdCreateDirectory(InfoDir);
        // Written before any download, so the next launch knows this package version owns the
        // sandbox and Init does not clear it.
        File.WriteAllText(SdRootPath + InfoDir + "AppVersion.txt", "Version=" + Global.appVersion);

        if (NeedUpdate())//更新资源
        {
            m_totalProgress = 10;

            //获取文件大小
            Dictionary<string, string> sizeDic = null;
            // BeginCheckServerVersion normally sets ServerFileSizeDic already; this fetch covers
            // its absence.
            if (!Global.Dic.ContainsKey("ServerFileSizeDic"))
            {
                IEnumerator enumerator = BeginSafeDownload((updateUrl + serverVersion + "/" + InfoDir + "FileSize.txt?id=" + GetTimeStamp()),
                    (Dictionary<string, string> dic) => { return ReadSimpleConfig(); },
                    null,
                    null);
                while (sizeDic == null)
                {
                    enumerator.MoveNext();
                    sizeDic = enumerator.Current as Dictionary<string, string>;
                    yield return null;
                }

                Global.Dic["ServerFileSizeDic"] = sizeDic;
            }
            else
            {
                sizeDic = Global.Dic["ServerFileSizeDic"] as Dictionary<string, string>;
            }


            m_totalProgress = 25;

            List<string> diffFiles = new List<string>();//差量更新文件列表
            List<string> effectFiles = new List<string>();//有效文件列表
            // A file is effective when its server CRC differs from the local list or it is new. It
            // needs downloading unless an earlier, interrupted run left a copy in TempDownload
            // whose CRC already matches.
            foreach (KeyValuePair<string, string> kv in serverVersionDic)
            {
                if (outsideDic != null && outsideDic.ContainsKey(kv.Key))
                {
                    continue;//忽略外部资源的更新
                }
                string localVer = localVersionDic.ContainsKey(kv.Key) ? localVersionDic[kv.Key] : null;
                if (localVer != kv.Value)
                {
                    effectFiles.Add(kv.Key);
                    if (!SdExists(DownloadDir + kv.Key) 
                        || CRC32String(File.ReadAllBytes(SdRootPath + DownloadDir + kv.Key)) != kv.Value)
                    {
                        diffFiles.Add(kv.Key);
                    }
                }
            }
            m_totalProgress = 35;

            // Files missing from sizeDic, or with a size that does not parse, add 0 bytes.
            int totalSize = 0;
            for (int i = 0; i < diffFiles.Count; i++)
            {
                int len = 0;
                if (sizeDic.ContainsKey(diffFiles[i]))
                {
                    int.TryParse(sizeDic[diffFiles[i]], out len);
                }
                totalSize += len;
            }

            // Integer KB with a floor of 1, shown in MB once it reaches 1024. For example,
            // 3,500,000 bytes gives 3417 KB, then 3.34 MB after the 0.## format.
            float kbSize = Mathf.Max(1, totalSize/1024);
            string unit = "KB";
            if (kbSize >= 1024)
            {
                kbSize /= 1024;
                unit = "MB";
            }
            string networkTip = "";
            if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork)
            {
                networkTip = "当前网络为本地网络（WiFi）"+"\n";
            }
            if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            {
                networkTip = "当前网络为移动网络（2G/3G/4G），确定下载更新资源将产生流量消耗，土豪请无视" + "\n";
            }

            string updateLog = "";
            // Above 2 MB (2,097,152 bytes) the update log is fetched and the user must confirm;
            // smaller updates start without asking.
            if (totalSize > 2*1024*1024)
            {
                LogUser("获取更新日志");
                m_www = BeginDownload(updateUrl + serverVersion + "/UpdateLog.txt?id=" + GetTimeStamp());
                yield return m_www;
                while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
                {
                    yield return null;
                }

                // The log may come as an asset bundle holding a TextAsset, whose first TextAsset
                // is used, or as plain text.
                if (m_www.assetBundle != null)
                {
                    updateLog = m_www.assetBundle.LoadAllAssets<TextAsset>()[0].text;
                }
                else if (!string.IsNullOrEmpty(m_www.text))
                {
                    updateLog = m_www.text;
                }

                if (m_www.assetBundle != null)
                {
                    m_www.assetBundle.Unload(false);
                }
                m_www.Dispose();
                m_www = null;

                //等待下载确认
                LogUser("确认下载");
                m_downloadState = DownloadState.WaitChoosen;
                // showCancel is left at its default false, so the panel shows the OK button alone.
                ShowTipPanel(string.Format(networkTip + "最新版本为{0}，需要下载约{1}{2}\n\n{3}", serverVersion, kbSize.ToString("0.##"), unit, updateLog),
                    () => { m_downloadState = DownloadState.AgreeDownload; m_panelTip.SetActive(false); },
                    () => { m_downloadState = DownloadState.DenyDownload; m_panelTip.SetActive(false); }
                    );
            }
            else
            {
                LogDebug("更新包小于1024K，开始静默更新");
                m_downloadState = DownloadState.AgreeDownload;
            }

            // Waits for a panel button; the small-update branch has already set AgreeDownload and
            // passes straight through.
            while (m_downloadState == DownloadState.WaitChoosen)
            {
                yield return null;
            }

            // Denying quits the application and ends this coroutine without starting the client.
            if (m_downloadState == DownloadState.DenyDownload)
            {
                LogUser("用户取消下载");
                Application.Quit();
                yield break;
            }

            LogUser("开始下载...");
            // m_isDownloading turns on the byte-based part of the percentage in Update.
            m_isDownloading = true;
            m_downloadKBSizeMax = totalSize/1024;
            m_totalProgress = 40;
            m_downloadKBSize = 0;
            m_downloadFiles = 0;
            m_downloadFilesMax = diffFiles.Count;
            LogDebug("待下载数量:" + m_downloadFilesMax);
            for (int i = 0; i < diffFiles.Count; i++)
            {
                // The size of the file in progress, in KB, lets Update add the fraction of it
                // already received to m_downloadKBSize.
                if (sizeDic.ContainsKey(diffFiles[i]))
                {
                    int.TryParse(sizeDic[diffFiles[i]], out m_downloadingKBSize);
                }
                m_downloadingKBSize /= 1024;
                byte[] fileBytes = null;
                // The server CRC is passed so BeginSafeDownload appends it to the URL and rejects
                // bytes whose CRC differs.
                IEnumerator downloadRoutine = BeginSafeDownload(updateUrl + serverVersion + "/" + diffFiles[i],
                                        (Dictionary<string, string> dic) => { return ReadBytes(dic); },
                                        serverVersionDic[diffFiles[i]]);
                while (fileBytes == null)
                {
                    downloadRoutine.MoveNext();
                    fileBytes = downloadRoutine.Current as byte[];
                    yield return null;
                }
                // Downloads land in TempDownload first; Resources is touched only after every
                // download has returned.
                SdSaveFile(DownloadDir + diffFiles[i], fileBytes);
                m_downloadFiles++;
                int len = 0;
                if (sizeDic.ContainsKey(diffFiles[i]))
                {
                    int.TryParse(sizeDic[diffFiles[i]], out len);
                }
                m_downloadKBSize += len/1024;
            }

            m_totalProgress = 98;
            m_downloadingKBSize = 0;
            m_isDownloading = false;
            LogUser( "下载完毕");
            LogUser( "整合资源");
            // Every effective file is copied, including those reused from TempDownload without a
            // download. SdCreateDirectory makes the target folder first.
            for (int i = 0; i < effectFiles.Count; i++)
            {
                string tmpPath = SdRootPath + DownloadDir + effectFiles[i];
                string resPath = SdRootPath + ResDir + effectFiles[i];
                SdCreateDirectory(ResDir + effectFiles[i]);
                if (File.Exists(tmpPath))
                {
                    File.Copy(tmpPath, resPath, true);
                    LogDebug("资源整合", "拷贝" + tmpPath + "到" + resPath);
                }
                else
                {
                    LogDebug("资源不存在", tmpPath);
                }
            }
            LogUser("保存文件列表", SdRootPath + InfoDir + "FileList.txt");
            StringBuilder vsb = new StringBuilder();
            // The file list is rebuilt from the server list, with the =outside marker re-added for
            // outside entries so the next Init repopulates outsideDic.
            foreach (KeyValuePair<string, string> kv in serverVersionDic)
            {
                if (outsideDic.ContainsKey(kv.Key))
                {
                    vsb.AppendLine(kv.Key + "=" + kv.Value + "=outside");
                    continue;
                }
                vsb.AppendLine(kv.Key + "=" + kv.Value);
            }
            StringBuilder fsb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in sizeDic)
            {
                fsb.AppendLine(kv.Key + "=" + kv.Value);
            }
            File.WriteAllText(SdRootPath + InfoDir + "FileList.txt", vsb.ToString());
            File.WriteAllText(SdRootPath + InfoDir + "FileSize.txt", fsb.ToString());

            LogUser("保存版本号", serverVersion);
            // CurrentVersion is written only after the copies and the list files, so a run cut
            // short earlier keeps the old version and diffs again on the next launch.
            Global.currentVersion = serverVersion;
            File.WriteAllText(SdRootPath + InfoDir + "CurrentVersion.txt", "Version=" + serverVersion);

            LogUser("删除临时下载目录");
            // Temporary files are removed only once Resources holds the copies.
            SdDeleteDirectory(DownloadDir);

            //清空过期资源
            foreach (string path in localVersionDic.Keys)
            {
                // Removes sandbox resources listed locally but absent from the server list.
                if (!serverVersionDic.ContainsKey(path) && SdExists(ResDir + path))
                {
                    File.Delete(SdRootPath + ResDir + path);
                    LogDebug("删除过期资源", SdRootPath + ResDir + path);
                }
            }
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer && NeedPackageUpdate())//整包更新提示
        {
            // On iOS a big-version change sends the user to the update address, and resources are
            // not patched.
            LogUser("等待整包更新确认");

            m_www = BeginDownload(updateUrl + serverVersion + "/UpdateLog.txt?id=" + GetTimeStamp());
            yield return m_www;
            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }

            string updateLog = "";
            if (m_www.assetBundle != null)
            {
                updateLog = m_www.assetBundle.LoadAllAssets<TextAsset>()[0].text;
            }
            else if (!string.IsNullOrEmpty(m_www.text))
            {
                updateLog = m_www.text;
            }

            if (m_www.assetBundle != null)
            {
                m_www.assetBundle.Unload(false);
            }
            m_www.Dispose();
            m_www = null;


            // Only an OK callback is given, and it does not change m_downloadState, so the loop
            // below keeps waiting while the user is sent to the update address.
            m_downloadState = DownloadState.WaitChoosen;
            ShowTipPanel(string.Format("最新版本为{0}，点击更新前往AppStore下载\n\n{1}", serverVersion, updateLog),
                () => { appGotoUpdate(iOSUpdateAddress); }, null);


            while (m_downloadState == DownloadState.WaitChoosen)
            {
                yield return null;
            }
        }
        else//已是最新版本
        {
            // An empty server version means no usable version came back; the client is not
            // started.
            if (string.IsNullOrEmpty(serverVersion))
            {
                LogUser("获取最新版本号出错");
                yield break;
            }

            LogUser("已经是最新版本");
        }
        m_totalProgress = 100;

        BeginClient();
        yield break;
    }

    private IEnumerator DllClientStart()
    {
        LogUser("游戏启动中,请稍后...");
        DateTime oldTime = DateTime.Now;
        // Uses the sandbox copy under Resources when present, else the packaged one. Either may be
        // an asset bundle wrapping a TextAsset or raw bytes.
        WWW www = BeginLoadResource("Managed/ClientDLL.bytes");
        yield return www;
        while (!www.isDone && string.IsNullOrEmpty(www.error))
        {
            yield return null;
        }

        byte[] clientBytes;
        if (www.assetBundle != null)
        {
            clientBytes = www.assetBundle.LoadAllAssets<TextAsset>()[0].bytes;
        }
        else
        {
            clientBytes = www.bytes;
        }

        LogDebug("主程序集加载完毕：AB-" + www.assetBundle + ", CRC-" + CRC32String(clientBytes) + ", 耗时(ms)-" + (DateTime.Now - oldTime).TotalMilliseconds);

        oldTime = DateTime.Now;
        // Loads the client assembly from its raw bytes.
        var assembly = System.Reflection.Assembly.Load(clientBytes);
        if (assembly != null)
        {
            LogDebug("主程序集解析完毕：耗时(ms)-" + (DateTime.Now - oldTime).TotalMilliseconds);

            // Keeps the update screen up until three seconds after Awake. Reaching this point 1.2
            // s in waits 1.8 s, and the Min caps the wait at 3 s.
            if (Time.realtimeSinceStartup - m_startup_time < 3)
            {
                yield return new WaitForSeconds(Mathf.Min(m_startup_time + 3 - Time.realtimeSinceStartup, 3));
            }

            // GetType with throwOnError true throws when the assembly has no Driver type, so the
            // lines below run only when it exists.
            Type driver = assembly.GetType("Driver", true);
            GameObject go = new GameObject("Driver");
            go.AddComponent(driver);

            // The update UI is torn down only after Driver has been attached.
            DestorySelf();
            if (www.assetBundle != null)
            {
                www.assetBundle.Unload(false);
            }
            www.Dispose();
        }
        else
        {
            LogError("主程序集解析失败", "");
            SendLogServer(2020, "主程序集解释失败: url={0},ab={1}", www.url, www.assetBundle);
        }
    }

    /// <summary>
    /// Starts the client by loading a scene named Driver additively instead of loading the
    /// assembly.
    /// </summary>
    private void SceneClientStart()
    {
        LogUser("游戏启动中,请稍后...");
        Application.LoadLevelAdditive("Driver");
        DestorySelf();
    }

    /// <summary>
    /// Asks the Android activity to run its update check, naming this GameObject as the target for
    /// its callbacks. It then copies the platform and game IDs from the SDK config class into
    /// Global.Dic.
    /// </summary>
    private void FnSdkCheckUpdate()
    {
        AndroidJavaClass player = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject activity = player.GetStatic<AndroidJavaObject>("currentActivity");

        activity.Call("setAndroidCallbackUnityObjectName", this.gameObject.name);
        activity.Call("setDebug", true.ToString());
        activity.Call("checkUpdate");

        AndroidJavaClass fnConfig = new AndroidJavaClass("com.ssjj.fnsdk.platform.FNConfig");
        Global.Dic["fn_pid"] = fnConfig.GetStatic<string>("fn_platformId");
        Global.Dic["fn_gameId"] = fnConfig.GetStatic<string>("fn_gameId");
    }

    /// <summary>
    /// Answer from the last tip panel; WaitChoosen means no answer yet.
    /// </summary>
    private enum DownloadState
    {
        WaitChoosen = 0,
        AgreeDownload,
        DenyDownload,
    }

    #region Sdk Method

    /// <summary>
    /// SDK检查更新回调
    /// </summary>
    /// <param name="msg"></param>
    private void AndroidCheckUpdate(string msg)
    {
        // Every callback message, including failures and cancels, continues to
        // ResourceCheckUpdate; the switch takes no action for any of them.
        LogDebug("【SDK回调】AndroidCheckUpdate", msg);
        switch (msg)
        {
            case "onNotSDCard":
                break;
            case "onNotNewVersion":
                break;
            case "onNormalUpdateLoading":
                break;
            case "onNetWorkError":
                break;
            case "onForceUpdateLoading":
                break;
            case "onException":
                break;
            case "onCheckVersionFailure":
                break;
            case "onCancelNormalUpdate":
                break;
        }
        StartCoroutine(ResourceCheckUpdate());
    }

    private void PcCheckUpdate()
    {
        // Set by Init from the sandbox AppVersion.txt. Null, or a value different from the package
        // version, means the sandbox resources came from another package.
        string sdAppVersion = (Global.Dic.ContainsKey("SdAppVersion") ? Global.Dic["SdAppVersion"].ToString() : null);
        Dictionary<string, string> lDict = Global.Dic["LocalVersionDic"] as Dictionary<string, string>;
        Dictionary<string, string> sDict = Global.Dic["ServerVersionDic"] as Dictionary<string, string>;

        //覆盖DLL文件，保证获取到最新的Update
        Dictionary<string, string> newDict = new Dictionary<string, string>(lDict);
        // The list handed on is the local one except for these two entries, so ResourceCheckUpdate
        // treats only the two DLLs as changed files.
        newDict["Managed/ClientDLL.bytes"] = sDict["Managed/ClientDLL.bytes"];
        newDict["Managed/UpdateWorkerDLL.bytes"] = sDict["Managed/UpdateWorkerDLL.bytes"];

        //App版本不一致时（App版本变化），校验本地缓存资源
        if (string.IsNullOrEmpty(sdAppVersion) || sdAppVersion != Global.appVersion)
        {
            LogUser("校验本地资源");
            //读取已下载到的资源列表
            try
            {
                string[] filePaths = new string[0];
                if (Directory.Exists(SdRootPath + ResDir))
                {
                    // Lists every file under Resources recursively; with no such folder there is
                    // nothing to check.
                    filePaths = Directory.GetFiles(SdRootPath + ResDir, "*", SearchOption.AllDirectories);
                }
                for (int i = 0; i < filePaths.Length; i++)
                {
                    m_msg = "校验本地资源(" + i + "/" + filePaths.Length + ")";
                    // Backslashes become slashes and the sandbox prefix is stripped, turning a
                    // full path into the relative key the file lists use. For example,
                    // .../Resources/UI/a.assetbundle becomes UI/a.assetbundle.
                    filePaths[i] = filePaths[i].Replace('\\', '/');
                    string key = filePaths[i].Replace(SdRootPath + ResDir, "");
                    // A file is kept only when the server list has its key with an equal CRC
                    // string.
                    if (!sDict.ContainsKey(key) || !(sDict[key] == CRC32String(File.ReadAllBytes(filePaths[i]))))
                    {
                        File.Delete(filePaths[i]);
                        LogDebug("校验删除：" + filePaths[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // Any error during the check empties Resources entirely.
                SdClearDirectory(ResDir);
                LogError("本地校验出错，资源全部清除", "", e.ToString());
            }
        }
        StartCoroutine(ResourceCheckUpdate(newDict));
    }
    #endregion

    void OnGUI()
    {
        if (!m_debuging)
        {
            return;
        }
        // Scales IMGUI so layout numbers are in a 720x1280 reference space.
        GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 720f, Screen.height / 1280f, 1));

        GUILayout.Space(30);
        // The keypad shows until an entered code's CRC matches the constant. Enter hashes the
        // digits typed and clears them, so each attempt starts empty.
        if (m_passwordCRC != "2354B6BC")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            if (GUILayout.Button("7", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "7";
            if (GUILayout.Button("8", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "8";
            if (GUILayout.Button("9", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "9";
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            if (GUILayout.Button("4", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "4";
            if (GUILayout.Button("5", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "5";
            if (GUILayout.Button("6", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "6";
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            if (GUILayout.Button("1", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "1";
            if (GUILayout.Button("2", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "2";
            if (GUILayout.Button("3", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "3";
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            if (GUILayout.Button("0", GUILayout.Height(80), GUILayout.Width(80)))
                m_password += "0";
            if (GUILayout.Button("Clear", GUILayout.Height(80), GUILayout.Width(80)))
                m_password = "";
            if (GUILayout.Button("Enter", GUILayout.Height(80), GUILayout.Width(80)))
            {
                m_passwordCRC = CRC32String (Encoding.UTF8.GetBytes(m_password));
                m_password = "";
            }
            GUILayout.EndHorizontal();
        }
        else
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(120);
            GUILayout.BeginVertical();
            if (GUILayout.Button("退出调试模式", GUILayout.Height(80)))
            {
                m_debuging = false;
                // Leaving debug mode runs the version check that Init skipped.
                StartCoroutine(BeginCheckServerVersion());
            }
            if (GUILayout.Button("跳过更新", GUILayout.Height(80)))
            {
                // This flag and the test-address flag only take effect if set before the check
                // runs, since BeginCheckServerVersion reads them at that point.
                m_debugSkipUpdate = true;
            }
            if (GUILayout.Button("清空SD卡", GUILayout.Height(80)))
            {
                SdClear();
            }
            if (GUILayout.Button("使用测试更新地址", GUILayout.Height(80)))
            {
                m_useDebugUpdateVersion = true;
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
    }

    void Update()
    {
        if (m_txtTotalProgress == null)
        {
            return;
        }
        // After completion the bar fills over three seconds from Awake rather than by request
        // progress, and the spinner then turns at 360 degrees a second.
        if (m_totalProgress >= 100)
        {
            float progress = Mathf.Min ((Time.realtimeSinceStartup - m_startup_time)/3.0f,1);

            m_txtTotalProgress.text = "";
            m_imgProgress.rectTransform.localScale = new Vector3(progress, 1, 1);
            m_txtMsg.text = m_msg;

            if (progress >= 1)
            {
                if (!m_imgLoading.gameObject.activeSelf)
                {
                    m_imgLoading.gameObject.SetActive(true);
                }
                m_imgLoading.rectTransform.Rotate(0, 0, -360 * Time.deltaTime, Space.Self);
            }
        }
        else
        {
            // With no request in flight, progress counts as full.
            float progress = m_www != null ? m_www.progress : 1.0f;
            // For example, 1200 KB done, a 400 KB file at 50% and 4000 KB in all give detail 1400,
            // and 40 + 60 * 1400 / 4000 = 61%.
            int detailProgress = m_downloadKBSize + (int)(m_downloadingKBSize * progress);
            int totalProgress = m_totalProgress + (m_isDownloading && m_downloadKBSizeMax > 0 ? (60 * detailProgress / m_downloadKBSizeMax) : 0);

            m_txtTotalProgress.text = totalProgress + "%";
            // The bar tracks the current request only, not the overall percentage.
            m_imgProgress.rectTransform.localScale = new Vector3(Mathf.Min(progress, 1), 1, 1);

            // During the stages the message line shows KB and file counts instead of the status
            // text.
            if (m_totalProgress > 0 && m_totalProgress < 100)
            {
                m_txtMsg.text = string.Format ("正在更新：{0}KB/{1}KB  ({2}/{3})",detailProgress,m_downloadKBSizeMax,m_downloadFiles,m_downloadFilesMax);
            }
            else
            {
                m_txtMsg.text = m_msg;
            }
        }
    }

    /// <summary>
    /// The EventSystem goes at once; the camera, canvas and this object are destroyed after a
    /// one-second delay.
    /// </summary>
    private void DestorySelf()
    {
        if (m_eventSystemGo != null)
        {
            Destroy(m_eventSystemGo);
        }

        if (m_uiCamera.gameObject != null)
        {
            Destroy(m_uiCamera.gameObject, 1);
        }

        if (m_rootCanvasGo != null)
        {
            Destroy(m_rootCanvasGo, 1);
        }
        Destroy(gameObject, 1);
        
    }

    /// <summary>
    /// Fills and shows the tip panel, returning false before the panel prefab has loaded. Listeners
    /// are cleared each time so an earlier prompt's callbacks never fire, and the cancel button
    /// shows only with showCancel true. Empty ok or cancel strings keep the buttons' current
    /// labels.
    /// </summary>
    bool ShowTipPanel(string content, UnityEngine.Events.UnityAction okCallback, UnityEngine.Events.UnityAction cancelCallback, bool showCancel = false, string ok = "", string cancel = ""){
        if (m_panelTip == null)
        {
            return false;
        }
        m_panelTip.SetActive(true);
        Transform panel = m_panelTip.transform;
        Transform txt = panel.Find("background/Scroll/Text");
        if (txt != null)
        {
            Text txtTmp = txt.GetComponent<Text>();
            if (txtTmp != null)
            {
                txtTmp.text = content;
            }
        }
        Transform okTransform = panel.Find("background/btnOk");
        if (okTransform != null)
        {
            Button btn = okTransform.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                if (okCallback != null)
                {
                    btn.onClick.AddListener(okCallback);
                }
                if (!string.IsNullOrEmpty(ok))
                {
                    okTransform.Find("Text").GetComponent<Text>().text = ok;
                }
            }
        }
        Transform cancelTransform = panel.Find ("background/btnCancel");
        if (cancelTransform != null) {
            Button btn = cancelTransform.GetComponent<Button> ();
            if (btn != null)
            {
                btn.onClick.RemoveAllListeners();
                if (cancelCallback != null) {
                    btn.onClick.AddListener (cancelCallback);
                }
                if (!string.IsNullOrEmpty (cancel)) {
                    cancelTransform.Find("Text").GetComponent<Text> ().text = cancel;
                }
                btn.gameObject.SetActive (showCancel);
            }
        }
        return true;
    }


    /// <summary>
    /// Plain request with no retries or checks; callers await it themselves.
    /// </summary>
    WWW BeginDownload(string url)
    {
        LogDebug("开始下载：" + url);
        return new WWW(url);
    }

    /// <summary>
    /// Driven by callers through MoveNext: it yields the WWW and nulls while waiting, and yields
    /// readFunc's result last. readFunc must read m_www, which is set again for each try. After
    /// three failed tries a retry-or-quit panel appears, and Retry sets i to -1 so the loop grants
    /// three more tries.
    /// </summary>
    IEnumerator BeginSafeDownload(string url, Func<Dictionary<string, string>, object> readFunc, string crc = null, Dictionary<string, string> outsideDic = null)
    {
        if (!string.IsNullOrEmpty(crc))
        {
            // The expected CRC travels in the query string, added with ? or & depending on whether
            // the URL already has one. For example, x.bundle becomes x.bundle?crc=1A2B, and x?id=5
            // becomes x?id=5&crc=1A2B.
            url += (url.IndexOf("?") == -1 ? "?crc=" : "&crc=") + crc;
        }

        LogDebug("开始安全下载：" + url);
        System.Object result = null;
        for (int i = 0; i < 3/*重试次数*/; i++)
        {
            m_www = new WWW(url);
            yield return m_www;
            while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
            {
                yield return null;
            }
            result = readFunc(outsideDic);
            if (result != null)
            {
                // Only byte results are CRC-checked, and a mismatch counts as a failed try.
                if (crc != null && result is byte[])
                {
                    string result_crc = CRC32String(result as byte[]);
                    if (crc != result_crc)
                    {
                        LogDebug(string.Format("文件校验失败，url:{0}，fileCRC:{1}，SerCRC:{2} ", url, result_crc, crc));
                        SendLogServer(2010, "文件校验失败，url:{0}，fileCRC:{1}，SerCRC:{2} ", url, result_crc, crc);
                        result = null;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }
            else
            {
                LogDebug("下载失败" + (i + 1) + " " + url);
                // On a failed read the host is resolved so its addresses can be reported; a
                // resolution error is reported instead.
                try
                {
                    string host = new Uri(url).Host;
                    IPAddress[] address = Dns.GetHostAddresses(host);
                    string[] ipTable = new string[address.Length];
                    for (int j = 0; j < ipTable.Length; j++)
                    {
                        ipTable[j] = address[j].ToString();
                    }
                    SendLogServer(2011, "下载失败，url:{0}，域名{1}解析为{2}", url, host, string.Join(";", ipTable));
                }
                catch (Exception e)
                {
                    LogDebug(string.Format("解析地址{0}出错:\n{1}", url, StackTraceUtility.ExtractStringFromException(e)));
                    SendLogServer(2012, "解析地址{0}出错:\n{1}", url, e.Message);
                }
            }

            // Reached when the third try fails, including a CRC mismatch on that try.
            if (i >= 2)
            {
                m_downloadState = DownloadState.WaitChoosen;
                ShowTipPanel("文件多次下载失败，请检查网络连接是否稳定，是否继续重试？",
                    () => { m_downloadState = DownloadState.AgreeDownload; m_panelTip.SetActive(false); },
                    () => { m_downloadState = DownloadState.DenyDownload; m_panelTip.SetActive(false); },
                    false, "重试", "退出");
                while (m_downloadState == DownloadState.WaitChoosen)
                    yield return null;
                if (m_downloadState == DownloadState.AgreeDownload)
                    i = -1;
                else if (m_downloadState == DownloadState.DenyDownload)
                    Application.Quit();
            }
        }
        yield return result;
    }


    /// <summary>
    /// Prefers a downloaded copy under the sandbox Resources folder and falls back to the packaged
    /// file.
    /// </summary>
    WWW BeginLoadResource(String path, bool no_version = false)
    {

        if (path.IndexOf('\\') != -1)
        {
            path = path.Replace("\\", "/");
        }

        if (SdExists(ResDir + path))
        {
            return BeginLoadFromSd(ResDir + path);
        }
        
        return BeginLoadFromApp(path, no_version);
        
    }

    /// <summary>
    /// Builds a StreamingAssets URL; web player builds add a timestamp query unless no_version is
    /// set.
    /// </summary>
    WWW BeginLoadFromApp(String name, bool no_version = false)
    {
        if (name.IndexOf('\\') != -1)
        {
            name = name.Replace("\\", "/");
        }

        string url = AppRootPathWww +
            name + ((Application.isWebPlayer && !no_version) ? ("?v=" + GetTimeStamp()) : "");

        LogDebug("开始包内加载", url);
        return new WWW(url);
    }


    /// <summary>
    /// Reads from persistentDataPath through a file URL.
    /// </summary>
    WWW BeginLoadFromSd(String path)
    {
        if (path.IndexOf('\\') != -1)
        {
            path = path.Replace("\\", "/");
        }
        string url = SdRootPathWww + path;
        LogDebug("开始SD加载", url);
        return new WWW(url);
    }

    /// <summary>
    /// Reads the bytes from the loaded file.
    /// </summary>
    /// <returns>The bytes.</returns>
    /// <param name="tmp">Tmp.</param>
    byte[] ReadBytes(Dictionary<string, string> tmp)
    {

        // Consumes m_www: returns its bytes, or null when the request is absent, failed or
        // unfinished, and disposes it either way so the next request can use the field. The
        // dictionary parameter matches the readFunc signature of BeginSafeDownload.
        if (m_www == null)
        {
            return null;
        }

        byte[] result = null;
        if (!string.IsNullOrEmpty(m_www.error) || !m_www.isDone)
        {
            LogError("加载失败", m_www.url, m_www.error);
        }
        else
        {
            result = m_www.bytes;
        }
        m_www.Dispose();
        m_www = null;

        return result;
    }

    /// <summary>
    /// Reads the content of the simple config.
    /// </summary>
    Dictionary<string, string> ReadSimpleConfig(Dictionary<string, string> outsideDic = null)
    {
        // Parses m_www as key=value lines and consumes it the same way ReadBytes does. It accepts
        // text or an asset bundle holding a TextAsset. Failure, non-text content or zero entries
        // return null, which BeginSafeDownload treats as a failed try.
        if (m_www == null)
        {
            return null;
        }
        string content = "";
        if (!string.IsNullOrEmpty(m_www.error) || !m_www.isDone)
        {
            LogError("加载失败", m_www.url, m_www.error);
            SendLogServer(2011, "[ReadSimpleConfig]: 文件下载失败,url={0},error={1}", m_www.url, m_www.error);
            if (m_www.assetBundle != null)
            {
                m_www.assetBundle.Unload(true);
            }
            m_www.Dispose();
            m_www = null;
            return null;
        }
        else if (m_www.assetBundle != null)
        {
            content = m_www.assetBundle.LoadAllAssets<TextAsset>()[0].text;
        }
        else if (!string.IsNullOrEmpty(m_www.text))
        {
            content = m_www.text;
        }
        else
        {
            LogError("资源内容不是文本", m_www.url);
            SendLogServer(2013, "[ReadSimpleConfig]: 文件读取失败,文本内容格式错误,url={0}", m_www.url);
            if (m_www.assetBundle != null)
            {
                m_www.assetBundle.Unload(true);
            }
            m_www.Dispose();
            m_www = null;
            return null;
        }
        Dictionary<string, string> dic = new Dictionary<string, string>();
        // Splitting on both CR and LF with RemoveEmptyEntries drops blank lines.
        string[] lines = content.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            string[] kv = lines[i].Split(new char[] { '=' });
            if (kv.Length == 0)
            {
                continue;//空的项目
            }

            // Three-field lines also feed outsideDic: a=b=outside stores b and a=b=c stores c,
            // while the main dictionary gets b either way.
            if (outsideDic != null && kv.Length >= 3)
            {

                if (kv[2] == "outside")
                {
                    outsideDic[kv[0]] = kv[1];
                }
                else
                {
                    outsideDic[kv[0]] = kv[2];
                }
            }

            // The first occurrence of a key wins, and a line with no = maps its key to an empty
            // string.
            if (!dic.ContainsKey(kv[0]))
            {
                dic.Add(kv[0], kv.Length > 1 ? kv[1] : "");
            }
            else
            {
                Debug.LogWarning(string.Format("[Warning]有重复键值配置项 url:{0} key:{1}", m_www.url, kv[0]));
            }
        }
        if (m_www.assetBundle != null)
        {
            m_www.assetBundle.Unload(false);
        }
        m_www.Dispose();
        m_www = null;

        // An empty result becomes null, so callers waiting for a non-null value keep trying.
        return dic.Count != 0 ? dic : null;
    }

    /// <summary>
    /// A missing key reads as an empty string, never null.
    /// </summary>
    string TryGetValue(Dictionary<string, string> source, string key)
    {
        return source.ContainsKey(key) ? source[key] : "";
    }

    #region Sd(SandBox Directory) Files

    /// <summary>
    /// Creates the parent folders before writing.
    /// </summary>
    void SdSaveFile(string path, byte[] buf)
    {
        SdCreateDirectory(path);
        File.WriteAllBytes(SdRootPath + path, buf);
    }

    static bool SdExists(string path)
    {
        return File.Exists(SdRootPath + path);
    }
    /// <summary>
    /// Takes a file path and creates its containing folder; errors are logged, not thrown.
    /// </summary>
    void SdCreateDirectory(string filePath)
    {
        string dir = "";
        try
        {
            dir = Path.GetDirectoryName(SdRootPath + filePath);
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
        catch (Exception e)
        {
            LogError("创建路径失败", dir, e.ToString());
            SendLogServer(2014, "创建文件路径失败,path={0},msg={1}", dir, e.Message);
        }
    }

    void SdDeleteDirectory(string path)
    {
        try
        {
            path = SdRootPath + path;
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (IOException e)
        {
            LogError("删除路径失败", path, e.ToString());
            SendLogServer(2015, "删除文件目录失败,path={0},msg={1}", path, e.Message);
        }
    }

    /// <summary>
    /// Empties the folder but keeps it; the default empty path empties the whole sandbox root.
    /// </summary>
    void SdClearDirectory(string path = "")
    {
        path = SdRootPath + path;
        if (!Directory.Exists(path)) return;
        string[] directorys = Directory.GetDirectories(path);
        foreach (var v in directorys)
        {
            Directory.Delete(v, true);
        }
        string[] files = Directory.GetFiles(path);
        foreach (var v in files)
        {
            File.Delete(v);
        }
    }

    /// <summary>
    /// Removes version info, temporary downloads and resources, returning the sandbox to a
    /// first-run state.
    /// </summary>
    void SdClear()
    {
        LogUser("App包版本变更，清除版本信息和临时下载目录");
        SdClearDirectory(InfoDir);
        SdClearDirectory(DownloadDir);

        LogUser("清除资源目录");
        SdClearDirectory(ResDir);
    }
    #endregion


    #region Crc32

    /// <summary>
    /// Built once, when the class is first used.
    /// </summary>
    static readonly uint[] CRC32_TABLE = MakeCRC32Table();

    /// <summary>
    /// CRC 计算表
    /// </summary>
    /// <returns>The CRC32 table.</returns>
    static uint[] MakeCRC32Table()
    {
        // Reflected CRC-32 table with polynomial 0xEDB88320. Entry i is i shifted right eight
        // times, with the polynomial XORed in after each shift that drops a 1 bit; the entry keeps
        // the value after the eighth step.
        uint[] table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint value = i;
            for (int j = 0; j < 8; j++)
            {
                if (value % 2 == 0)
                {
                    value = value >> 1;
                }
                else
                {
                    value = (value >> 1) ^ 0xEDB88320;
                }
                table[i] = value;
            }
        }
        return table;
    }

    /// <summary>
    /// CRC
    /// </summary>
    /// <returns>The CRC32.</returns>
    /// <param name="bytes">Bytes.</param>
    static uint CRC32(byte[] bytes)
    {
        // Starts from all ones and inverts the result at the end. Each byte picks a table entry by
        // the low eight bits of value XOR byte.
        uint value = 0xFFFFFFFF;
        for (int i = 0; i < bytes.Length; i++)
        {
            value = CRC32_TABLE[(value ^ bytes[i]) & 0xFF] ^ (value >> 8);
        }
        return ~value;
    }

    static string CRC32String(byte[] bytes)
    {
        // Uppercase hex without leading zeros, so 0x00ABC123 gives ABC123. File lists must store
        // CRCs in the same form for the string comparisons to match.
        return CRC32(bytes).ToString("X");
    }
    #endregion

    #region Debug Output
    /// <summary>
    /// Writes to the console only.
    /// </summary>
    void LogDebug(string main, string debug = "")
    {
        Debug.Log(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n");
    }

    /// <summary>
    /// Also sets m_msg, which Update shows on screen.
    /// </summary>
    void LogUser(string main, string debug = "")
    {
        Debug.Log(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n");
        if (string.IsNullOrEmpty(debug)) {
            m_msg = main;
        } else {
            m_msg = main + "  "+debug;
        }
    }
    void LogError(string main, string debug, string errorRaw = "")
    {
        Debug.LogError(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n" + errorRaw);
        m_msg = main + "  " + debug;
    }

    public void SendLogServer(int code, string msg, params object[] args)
    {
    }

    #endregion

    #region Etc Image

    /// <summary>
    /// Replaces the material of images whose texture name has a numeric second underscore part
    /// (bg_01, but not bg or bg_main) and whose shader is UI/Default or UI/SpriteETC. Each gets a
    /// new material on etcShader with _AlphaTex set.
    /// </summary>
    static void DealImageEtc(GameObject go, Shader etcShader, Texture2D alphaTex)
    {
        Transform root = go.transform;
        Image[] images = root.GetComponentsInChildren<Image>(true);
        foreach (Image img in images)
        {
            if (!img.sprite || !img.sprite.texture)
            {
                continue;
            }

            string[] shortName = img.sprite.texture.name.Split('_');
            if (shortName.Length < 2) continue;

            Regex reg = new Regex(@"^\d+$"); 
            if (!reg.IsMatch(shortName[1])) continue;

            string shaderName = img.materialForRendering.shader.name;
            if (shaderName != "UI/Default" && shaderName != "UI/SpriteETC")
            {
                continue;
            }

            //shader 设置
            Material mat = new Material(etcShader);
            mat.SetTexture("_AlphaTex", alphaTex);
            img.material = mat;
        }
    }
    #endregion


    #region App Paths
    string m_password = "";
    string m_passwordCRC = "";

    /// <summary>
    /// Requests for the update screen's own assets, unloaded together once the panel is built.
    /// </summary>
    List<WWW> m_uiResList = new List<WWW>();

    public static string AppRootPathWww
    {
        get
        {
            return GetStreamingAssetsPath();
        }
    }
    public static string AppRootPath{
            get{
                return Application.dataPath + "/StreamingAssets/";
            }
        }
    public static string SdRootPath
    {
        get
        {
            return Application.persistentDataPath+"/";
        }
    }
    /// <summary>
    /// A file URL form of the sandbox root for WWW loads, while SdRootPath serves System.IO calls.
    /// </summary>
    public static string SdRootPathWww
    {
        get
        {
            return "file:///" + Application.persistentDataPath+"/";
        }
    }

    /// <summary>
    /// Downloads stage here before being copied into ResDir.
    /// </summary>
    public static string DownloadDir
    {
        get
        {
            return "TempDownload/";
        }
    }

    public static string ResDir
    {
        get
        {
            return "Resources/";
        }
    }
    public static string InfoDir
    {
        get
        {
            return "VersionInfo/";
        }
    }

    public static string GetStreamingAssetsPath()
    {
        string assetRootPath = @"";
        if (Application.platform == RuntimePlatform.Android)
            assetRootPath = "jar:file://" + Application.dataPath + "!/assets/";
        else
            assetRootPath = "file://" + AppRootPath;
        return assetRootPath;
    }
    #endregion


    private bool m_debuging = false;//调试模式

    private bool m_debugSkipUpdate;//调试模式跳过更新
    private bool m_useDebugUpdateVersion;//使用测试更新地址

    /// <summary>
    /// Whole seconds from DateTime ticks (10,000,000 per second), used as a cache-busting id query.
    /// </summary>
    static long GetTimeStamp()
    {
        return DateTime.Now.Ticks / 10000000;
    }

    private bool m_isDownloading;//是否正在下载
    private int m_totalProgress;//下载进度（0-100）
    private int m_downloadFilesMax;//下载文件数最大值
    private int m_downloadFiles;//已下载文件数
    private int m_downloadKBSizeMax;//应下载文件大小最大值
    private int m_downloadKBSize;//已下载文件大小
    private int m_downloadingKBSize;//正在下载的文件大小

    #region App OC
    static void OCappGotoUpdate(String address) {
        Application.OpenURL(address);
    }

    /// <summary>
    /// Opens the address with Application.OpenURL.
    /// </summary>
    static void appGotoUpdate(String address)
    {
        OCappGotoUpdate(address);
    }
    #endregion
}

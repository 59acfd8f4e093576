/*
 * Manages rendering performance. It keeps a running average of frame rate and, every
 * checkFrequency seconds, drops the quality level to 0 while the editor is running slowly.
 * SetQuality is the single path for changing quality. It saves the level, applies it, then sets
 * shaders, anti-aliasing and image effects to match. Shader changes wait until the editor scene's
 * reference manager exists, which ConfigureLaterScenes polls for. Update also watches the window
 * size and fullscreen flag, and a start-up coroutine maximises the desktop window when it nearly
 * fills the monitor.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Runtime.InteropServices;

public class PerfManager : MonoBehaviour {
    /// <summary>
    /// Assigned in Awake, so other scripts can reach it from their Start onwards.
    /// </summary>
    public static PerfManager Instance;
    public UILabel fps = null;
    /// <summary>
    /// Sample count and running mean for the current check window. Update adds to both, and
    /// FPSMonitor clears both after each check.
    /// </summary>
    int numberOfFpsDataPoints;
    float currentAverageFps;
    bool inEditor;
    bool manualQualitySettings;

    int _currentQualityNum;
    
    /// <summary>
    /// Win32 calls used by MaximiseWindowCoroutine to find the game window by title and maximise
    /// it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

    /// <summary>
    /// Counts consecutive checks in which the average frame rate was not below fpsThresholdLow.
    /// </summary>
    int numChecksAtSameLevel = 0;

    int currentScreenWidth;
    int currentScreenHeight;
    bool currentFullScreen;

    public int maxCachedDesigns = 100;

    public bool imageEffectsOn = true;

    public bool highQualityShadersOn = true;

    public bool isSmallScreen;

    public float checkFrequency = 5f;

    public float fpsThresholdLow = 20f;
    public float fpsThresholdHigh = 45f;

    public Material[] materialsToLoad;
    public Shader[] shadersToLoad;

    public bool IsVeryLowMemoryDevice() {
            return false;
    }

    public bool IsLowMemoryDevice() {
            return false;
    }

    public bool IsInLowMemoryState(long threshold = (long)15*1024*1024) {
            return false;
    }
    
    /// <summary>
    /// Maps levels 2–3 and 4–5 to shared names. Any level outside 0–6 falls back to "Simple".
    /// </summary>
    string GetQualityLevelNameFromNum(int level) {
        if(level == 0) {
            return "Fastest";
        } else if(level == 1) {
            return "Simple";
        } else if(level == 2 || level == 3) {
            return "Good";
        } else if(level == 4 || level == 5) {
            return "Beautiful";
        } else if(level == 6) {
            return "Fantastic";
        }

        return "Simple";
    }

    /// <summary>
    /// Inverse of GetQualityPopupNameFromNum. Unknown names log a warning and give level 1.
    /// </summary>
    int GetQualityLevelNumFromPopupName(string name) {
        if (name == "Fastest") {
            return 0;
        } else if(name == "Simple") {
            return 1;
        } else if(name == "Good") {
            return 2;
        } else if(name == "Great") {
            return 3;
        } else if(name == "Beautiful") {
            return 4;
        } else if(name == "Fantastic") {
            return 5;
        } else if(name == "Perfection") {
            return 6;
        }

        Debug.LogWarning("Invalid quality popup name " + name);
        return 1;
        
    }

    string GetQualityPopupNameFromNum(int level) {
        if(level == 0) {
            return "Fastest";
        } else if(level == 1) {
            return "Simple";
        } else if(level == 2) {
            return "Good";
        } else if(level == 3) {
            return "Great";
        } else if(level == 4) {
            return "Beautiful";
        } else if(level == 5) {
            return "Fantastic";
        } else if(level == 6) {
            return "Perfection";
        }
        
        return "Simple";
    }

    void Awake() {

        Instance = this;

        currentScreenWidth = Screen.width;
        currentScreenHeight = Screen.height;

        // see if the screen is small
        float pixels = Mathf.Sqrt(Screen.width*Screen.width + Screen.height*Screen.height);
        // Diagonal size in inches from the pixel diagonal and the reported dpi. For example,
        // 1920x1080 has a diagonal of about 2203 pixels, which at 96 dpi is about 22.9 inches.
        float inches = pixels / Screen.dpi;
        
        isSmallScreen = (inches < 6);
		isSmallScreen = false;
		Debug.Log("isSmallScreen false on desktop & editor");
        Debug.Log("isSmallScreen " + isSmallScreen + " - pixels " + pixels + " inch " + inches);
    }

	// Use this for initialization
	void Start () {
        Debug.Log("Screen " + Screen.width + "x" + Screen.height + " dpi " + Screen.dpi);
        Debug.Log("Graphics device " + SystemInfo.graphicsDeviceType);

        // The image-maker path uses a fixed quality with no FPS monitoring. It uses level 3 for
        // Pad2D, imported meshes or mesh rendering and level 0 otherwise, and shrinks the window
        // to 256x192 unless the product is Pad2D.
        if(SocialManager.Instance.isImageMaker) {
            if (SocialManager.Instance.productCreatorType == EnuProductType.Pad2D || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh || ProductCreator.meshRendering == true) {
                _currentQualityNum = 3;
            } else {
                _currentQualityNum = 0;
            }

			if(SocialManager.Instance.productCreatorType != EnuProductType.Pad2D) {
				Screen.SetResolution(256,192,false);
			}
            SetQuality(_currentQualityNum);
        } else {
            int level = PlayerPrefs.GetInt("QualityLevel",0);

			// Reduces the saved level to one of two settings. Values above 3 become 3 and values
			// below 3 become 0, so 2 becomes 0 and 5 becomes 3.
			if(level > 3) {
				level = 3;
			} else if(level < 3) {
				level = 0;
			}

			// The toggle is on exactly when the low setting, level 0, is in use.
			UserSettings.Instance.qualityToggle.value = (level == 0);

			SetQuality(level);
            
            StartCoroutine("FPSMonitor");
        }

        // Re-applies the quality once the editor scene loads, because SetQuality skips shader
        // setup until then.
        StartCoroutine(ConfigureLaterScenes());

		StartCoroutine(MaximiseWindowCoroutine());
	}

	IEnumerator MaximiseWindowCoroutine() {
		// Waits one frame before reading the screen size, so the values checked are the ones after
		// the first frame.
		yield return null;
		
		float sWidth = Screen.width;
		float sHeight = Screen.height;

		Resolution currentRes = Screen.currentResolution;
		// Relative gap between monitor and window size. For example, a 1920x1080 monitor with a
		// 1800x1020 window gives 0.067 and 0.059, both under 0.07, so the window is maximised.
		float wP = Mathf.Abs((currentRes.width - sWidth) / sWidth);
		float hP = Mathf.Abs((currentRes.height - sHeight) / sHeight);
		
		if (wP < 0.07f && hP < 0.07f) {
			IntPtr hwnd = FindWindow(null, "CyneRa 3D");
			ShowWindow(hwnd, 3); // maximize
		}
	}

    public void SetQuality(int level) {
        PlayerPrefs.SetInt("QualityLevel",level);
        QualitySettings.SetQualityLevel(level);

        // Standard shaders are used only at level 3. Every other level uses the legacy diffuse
        // shader.
        highQualityShadersOn = (level == 3);

        if(ReferenceManagerEditor.Instance != null) {
            ConfigureShaders(highQualityShadersOn);
        }

        // Anti-aliasing and iso-world effects are switched on for every level. Anti-aliasing then
        // picks its sample count from the new level's name.
        ConfigureAntiAliasing(true);
        ConfigureIsoWorldEffects(true);
        _currentQualityNum = level;
    }
    
    IEnumerator ConfigureLaterScenes() {
        // Polls once per frame until the editor reference manager exists.
        while(ReferenceManagerEditor.Instance == null) {
            yield return(null);
        }

        SetQuality(_currentQualityNum);
    }

    public void ConfigureAntiAliasing(bool on) {
        // Metal devices always get 0 samples. Otherwise the sample count comes from the name of
        // the active level in the project's quality list: 8 for Beautiful or Fantastic, 4 for Good
        // or Simple, and 0 for anything else.
        if(on && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Metal) {
            string qualityName = QualitySettings.names[QualitySettings.GetQualityLevel()];
            if(qualityName == "Beautiful" || qualityName == "Fantastic") {
                QualitySettings.antiAliasing = 8;
            } else if(qualityName == "Good") {
                QualitySettings.antiAliasing = 4;
            } else if(qualityName == "Simple") {
                QualitySettings.antiAliasing = 4;
            } else {
                QualitySettings.antiAliasing = 0;
            }
        } else {
            QualitySettings.antiAliasing = 0;
        }
        Debug.Log("Setting AntiAliasing to " + QualitySettings.antiAliasing);
    }

    void ConfigureIsoWorldEffects(bool on) {
        // Requires IsoWorld's camera to carry a vignette component; only that effect is toggled.
        UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration vignette = IsoWorld.Instance.isoWorldCamera.GetComponent<UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration>();
        vignette.enabled = on;
        Debug.Log("Turning iso world image effects " + (on ? "on" : "off"));
    }
    /// <summary>
    /// Toggles vignette, bloom and ambient occlusion together on the editor shapes camera and
    /// records the result in imageEffectsOn.
    /// </summary>
    void ConfigureImageEffects(bool on) {
        UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration vignette = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration>();
        vignette.enabled = on;
        UnityStandardAssets.ImageEffects.BloomOptimized bloom = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UnityStandardAssets.ImageEffects.BloomOptimized>();
        bloom.enabled = on;
        UnityStandardAssets.ImageEffects.ScreenSpaceAmbientOcclusion ssao = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UnityStandardAssets.ImageEffects.ScreenSpaceAmbientOcclusion>();
        ssao.enabled = on;
         imageEffectsOn = on;
        Debug.Log("Turning image effects " + (on ? "on" : "off"));
    }
    
    public Texture2D normalTexture;
    void ConfigureShaders(bool on) {
        //load procedural normal maps
        if(normalTexture == null) {
            normalTexture = Resources.Load<Texture2D>("PlatformSpecificTextures/Plastic02_N");
            ShapeManager.Instance.materialMaker3DObject.SetTexture("_BumpMap",normalTexture);
            ShapeManager.Instance.materialMaker3DObject.EnableKeyword("_NORMALMAP");
        }
        
        // The high-quality path uses the single platformColor and shows the material properties
        // panel. The low path picks a colour per quality level and hides that panel.
        if(on) {
            Shader shader = Shader.Find("Standard");
            ShapeManager.Instance.materialMaker3DObject.shader = shader;
            ReferenceManagerEditor.Instance.platformBaseRenderer.material.shader = shader;
            ReferenceManagerEditor.Instance.platformBaseRenderer.material.color = ShapeManager.Instance.platformColor;
            ReferenceManagerStart.Instance.materialPropertiesPanel.SetActive(true);
        } else {
            Shader shader = Shader.Find("Legacy Shaders/Diffuse");
            ShapeManager.Instance.materialMaker3DObject.shader = shader;
            ReferenceManagerEditor.Instance.platformBaseRenderer.material.shader = shader;
            ReferenceManagerEditor.Instance.platformBaseRenderer.material.color = ShapeManager.Instance.platformColorsWindows[_currentQualityNum];
            ReferenceManagerStart.Instance.materialPropertiesPanel.SetActive(false);
        }
        highQualityShadersOn = on;
        Debug.Log("Turning high quality shaders " + (on ? "on" : "off"));
    }
    
    /// <summary>
    /// Applies the colour for the current level but keeps the material's existing alpha.
    /// </summary>
    public void ResetPlatformMaterial() {
        Color pColor = ShapeManager.Instance.platformColorsWindows[_currentQualityNum];
        pColor.a = ReferenceManagerEditor.Instance.platformBaseRenderer.material.color.a;
        
        ReferenceManagerEditor.Instance.platformBaseRenderer.material.color = pColor;
    }
    
    IEnumerator FPSMonitor() {
        while(true) {
            // Each check covers the frames sampled since the previous check.
            yield return(new WaitForSeconds(checkFrequency));
            
            if(ReferenceManagerEditor.Instance != null && ShapeManager.Instance.isEditorEnabled) {

                // Acts only with more than 20 samples, or at once if the average is under 10 fps.
                if(numberOfFpsDataPoints > 20 || currentAverageFps < 10f) {
                    if(currentAverageFps < fpsThresholdLow) {
                        // After more than five good checks in a row, one slow window only resets
                        // the counter. Otherwise the quality drops to 0 if it is not already
                        // there.
                        if(numChecksAtSameLevel > 5) {

                            numChecksAtSameLevel = 0;
                        } else {
                            numChecksAtSameLevel = 0;

                            if(_currentQualityNum > 0) {
                                SetQuality(0);
                            }
                        }
                    } else {
                        numChecksAtSameLevel++;
                    }
                    // Records the name of the level actually in effect after any change.
                    PlayerPrefs.SetString("GraphicsQualitySetting", QualitySettings.names[QualitySettings.GetQualityLevel()]);
                }
            }
            if(fps != null){
            fps.text = "fps: "+currentAverageFps.ToString("0.0");
            }
            // Starts a fresh sample window whether or not a check was made.
            numberOfFpsDataPoints = 0;
            currentAverageFps = 0f;
        }
    }

    protected void Update() {

        // update the avg fps
        if(!inEditor && ReferenceManagerEditor.Instance != null && ShapeManager.Instance.isEditorEnabled) {
            // On the first frame the editor becomes available, samples from before it are
            // discarded so they do not skew the average.
            numberOfFpsDataPoints = 0;
            currentAverageFps = 0f;
            inEditor = true;
        } else {
            numberOfFpsDataPoints++;
            // Incremental mean of 1/deltaTime. For example, 50 fps on sample 1 and then 25 fps on
            // sample 2 gives 50 + (25 − 50)/2 = 37.5.
            currentAverageFps += (1f/Time.deltaTime - currentAverageFps) / numberOfFpsDataPoints;
        }

        if((ReferenceManagerEditor.Instance == null) || !ShapeManager.Instance.isEditorEnabled) {
            inEditor = false;
        }

        // Reacts once to each change of size or fullscreen state by caching the new values.
        if((currentScreenWidth != Screen.width || currentScreenHeight != Screen.height || currentFullScreen != Screen.fullScreen)) {

            if(Screen.fullScreen) {
                // Fullscreen is forced to the monitor's native resolution.
                Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
            }

            Debug.Log("Screen size changed to " + Screen.width + "," + Screen.height + " fullscreen " + Screen.fullScreen);
            currentScreenWidth = Screen.width;
            currentScreenHeight = Screen.height;
            currentFullScreen = Screen.fullScreen;

            if(ShapeManager.Instance != null) {
                // Clears ShapeManager's logoPositionSet flag after the screen size changes.
                ShapeManager.Instance.logoPositionSet = false;
            }

        }

        // iPad 2 and iPad 3 will revert to their native resolution
        if(Screen.dpi >= 200f) {
            if(currentScreenWidth == 1024 && currentScreenHeight == 768) {
                Screen.SetResolution(2048, 1536, false);
            }
        }
    }

    public void OnApplicationPause(bool pauseStatus)
    {
        if (DesignManager.Instance != null)
        {
            if (pauseStatus)
            {
                // Clears gallery items on pause, and on resume refetches featured designs and
                // reopens the previous gallery. Both happen only when IsLowMemoryDevice returns
                // true.
                if (IsLowMemoryDevice())
                {
                    DesignManager.Instance.ClearGalleryItems();
                }
            }
            else
            {
                if (IsLowMemoryDevice())
                {
                    if (SocialManager.Instance.m_bIsConnectedToInternet)
                    {
                        DesignManager.Instance.FetchFeaturedDesigns();
                    }

                    if (ReferenceManagerStart.Instance.homePageCamera.enabled
                      && DesignManager.Instance.previousGallery != null)
                    {
                        UIButtonSelectable previousGallery = DesignManager.Instance.previousGallery;
                        // The stored gallery is taken into a local and the field cleared before
                        // ChangeGallery reopens it.
                        DesignManager.Instance.previousGallery = null;
                        DesignManager.Instance.ChangeGallery(previousGallery, false, false);
                    }
                }

                // On every resume the notification poll countdown is set to zero.
                NotificationsManager.Instance.secondsBeforeNextPoll = 0;
            }
        }
    }
}

// Stand-in for the avatar maker's Controller (Bombergirl.AvatarMaker; its callers reach it unqualified): keeps the avatar recipe, mode, panels and pose state (no UMA rendering).
using System;
using System.Collections.Generic;
using Bombergirl.AvatarMaker;
using UMA;
using UnityEngine;

public class Controller : MonoBehaviour
{
    public static Controller Instance;

    public bool loading;
    public string currentMode = string.Empty;
    public GameObject uiPanels;
    public GameObject genderPanel;
    public CharacterPoser characterPoser = new CharacterPoser();
    public UMAData umaData = new UMAData();
    public AvatarAnimation avatarAnimation = new AvatarAnimation();
    GameObject avatar;
    string recipe = string.Empty;

    void Awake()
    {
        Instance = this;
        avatarAnimation.generator = umaData.umaGenerator;
    }

    public GameObject GetAvatar()
    {
        return avatar;
    }

    public string GetAvatarRecipe()
    {
        return recipe;
    }

    public void LoadAvatar(string avatarRecipe)
    {
        Reset();
        recipe = avatarRecipe ?? string.Empty;
        avatar = new GameObject("Avatar");
        avatar.transform.SetParent(transform, false);
        umaData.recipe = recipe;
    }

    public void Reset()
    {
        if (avatar != null)
        {
            Destroy(avatar);
        }
        avatar = null;
        recipe = string.Empty;
        characterPoser.ClearBoneData();
        avatarAnimation.Pause();
    }

    public void UnloadUMAAssets()
    {
        Reset();
        umaData.recipe = null;
    }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }

    public void ShowGenderPanel()
    {
        if (genderPanel != null)
        {
            genderPanel.SetActive(true);
        }
    }

    public void ShowUIPanels()
    {
        if (uiPanels != null)
        {
            uiPanels.SetActive(true);
        }
    }

    public void HideUIPanels()
    {
        if (uiPanels != null)
        {
            uiPanels.SetActive(false);
        }
    }
}

namespace Bombergirl.AvatarMaker
{
    public class CharacterPoser
    {
        public GameObject CurrentBone;
        public bool needsBoneRotationUpdate;
        public bool isPosed;
        public DateTime lastHasPosedDailyCheck = DateTime.MinValue;
        public Dictionary<string, Quaternion> boneRotations = new Dictionary<string, Quaternion>();

        public void SelectBone(GameObject bone)
        {
            CurrentBone = bone;
        }

        public void DeselectBones()
        {
            CurrentBone = null;
        }

        public void UpdateBoneRotationValues()
        {
            if (CurrentBone != null)
            {
                boneRotations[CurrentBone.name] = CurrentBone.transform.localRotation;
            }
            needsBoneRotationUpdate = false;
        }

        public void ClearBoneData()
        {
            boneRotations.Clear();
            CurrentBone = null;
            isPosed = false;
            needsBoneRotationUpdate = false;
        }
    }

    public class AvatarAnimation
    {
        public bool animationWasPlaying;
        public UMAGenerator generator;

        public void Play()
        {
            animationWasPlaying = false;
            if (generator != null)
            {
                generator.animatorPlaying = true;
            }
        }

        public void Pause()
        {
            if (generator != null)
            {
                generator.animatorPlaying = false;
            }
        }
    }
}

namespace UMA
{
    public class UMAGenerator
    {
        public bool animatorPlaying;
    }

    public class UMAData
    {
        public string recipe;
        public UMAGenerator umaGenerator = new UMAGenerator();
    }
}

// Stand-in for the avatar maker's Controller (Bombergirl.AvatarMaker; its callers reach it unqualified): builds an avatar of plain bones from a recipe or the gender panel's choice, keeps the recipe, mode, panels and pose state (no UMA rendering).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Bombergirl.AvatarMaker;
using UMA;
using UnityEngine;

/// <summary>
/// LoadAvatar first calls Reset, which destroys the previous avatar, clears the poser's bone data
/// and pauses the animation. It then builds a child avatar of five bones spaced along x, each
/// holding a BoneTarget on the ManipulationControls layer with a collider;
/// CharacterPoser.SelectBone maps a hit target to its bone. Pose data is UTF-8 lines of a bone name
/// and four invariant-culture quaternion parts, so GetBoneData output feeds SetBoneData, which also
/// turns the named bones. AvatarAnimation only sets the generator flag that Awake links to umaData.
/// </summary>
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
        // The avatar's posable bones, each with the target a tap on the canvas selects.
        string[] bones = { "Head", "LeftArm", "RightArm", "LeftLeg", "RightLeg" };
        for (int i = 0; i < bones.Length; i++)
        {
            GameObject bone = new GameObject(bones[i]);
            bone.transform.SetParent(avatar.transform, false);
            bone.transform.localPosition = new Vector3(i * 2f - 4f, 0f, 0f);
            GameObject target = new GameObject("BoneTarget");
            target.transform.SetParent(bone.transform, false);
            target.layer = LayerMask.NameToLayer("ManipulationControls");
            target.AddComponent<SphereCollider>();
        }
        umaData.recipe = recipe;
    }

    // The gender panel's choice builds a new avatar of that gender.
    public void ChooseGender(string gender)
    {
        if (genderPanel != null)
        {
            genderPanel.SetActive(false);
        }
        LoadAvatar("{\"race\":\"Human" + gender + "\"}");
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
            CurrentBone = bone != null && bone.name == "BoneTarget" ? bone.transform.parent.gameObject : bone;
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

        // The posed bones' rotations, as a design keeps them: a line "bone x y z w" each.
        public byte[] GetBoneData()
        {
            return boneRotations.Count == 0 ? null : Encoding.UTF8.GetBytes(string.Join("\n", boneRotations.Select(b => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}", b.Key, b.Value.x, b.Value.y, b.Value.z, b.Value.w))));
        }

        public void SetBoneData(byte[] data, GameObject avatar)
        {
            if (data == null || avatar == null)
            {
                return;
            }
            foreach (string line in Encoding.UTF8.GetString(data).Split('\n'))
            {
                string[] p = line.Split(' ');
                float[] q = p.Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                boneRotations[p[0]] = new Quaternion(q[0], q[1], q[2], q[3]);
                Transform bone = avatar.transform.Find(p[0]);
                if (bone != null)
                {
                    bone.localRotation = boneRotations[p[0]];
                }
            }
            isPosed = boneRotations.Count > 0;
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

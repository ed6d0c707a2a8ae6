/*
 * Mod entry point. On Awake it installs every Harmony patch in the assembly plus one manual patch.
 * It then asks PEAKLib to load the asset bundle, and the callback registers content and the item's
 * translated name and fills the static asset properties. Sounds and the curse icon are found by
 * matching part of an asset path, so the bundle's folder layout can change. The material and its
 * four textures use fixed paths, and textures load only when the material did. Every static
 * property stays null until the callback sets it, or permanently if its lookup fails, so readers
 * such as StoneCurseBar check for null.
 */
using System.Collections.Generic;
using PEAKLib.Core;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;


namespace The_Book_Of_Stones;

[BepInPlugin("MivaRo.TheBookOfStones", "The Book Of Stones", "1.0.0")]
[BepInDependency("com.github.PEAKModding.PEAKLib.Items")]
[BepInDependency("com.github.PEAKModding.PEAKLib.Core")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Kept as a field so the same instance used by PatchAll is passed to the manual clone patch.
    /// </summary>
    Harmony harmony;

    /// <summary>
    /// Static asset slots filled only inside the bundle callback. Any of them can remain null, and
    /// each failure is logged without stopping the rest.
    /// </summary>
    public static AudioClip StoneCurseApplySound { get; private set; }
    public static AudioClip StoneTransformationSound { get; private set; }
    public static AudioClip StoneBookSound { get; private set; }
    /// <summary>
    /// Receives the four textures in AssignStoneTextures. Those textures are loaded only inside the
    /// branch where this material loaded.
    /// </summary>
    public static Material StoneMaterial { get; private set; }
    public static Sprite StoneCurseIcon { get; private set; }
    public static Texture2D StoneTextureCrack { get; private set; }
    public static Texture2D StoneTexture13 { get; private set; }
    public static Texture2D StoneTexture60 { get; private set; }
    public static Texture2D StoneTexture77 { get; private set; }
    private void Awake()
    {
        Logger.LogInfo("[Book Of Stones] Plugin is loading!");
		Logger.LogInfo("[Book Of Stones] TEST: New DLL is running!");
        harmony = new Harmony("MivaRo.TheBookOfStones");
        // Applies every HarmonyPatch-attributed class in this assembly. That includes the stone
        // affliction, fall damage, curse bar and sun patches.
        harmony.PatchAll();
        // One extra patch applied by hand through the same Harmony instance, after the
        // attribute-driven ones.
        StoneTransformationSync.StoneCloneSelectedItemPatch.PatchUnnamedClone(harmony);
        Logger.LogInfo("[Book Of Stones] Harmony patches installed!");

        // The asset work below happens only inside this callback, not during the rest of Awake.
        BundleLoader.LoadBundleWithName(
            this,
            "thebookofstones.peakbundle",
            (peakBundle) =>
            {
                Logger.LogInfo("[Book Of Stones] AssetBundle callback started!");
                // Content is registered with PEAKLib first. The translation step after it writes
                // into the game's localisation table.
                peakBundle.Mod.RegisterContent();
				RegisterBookNameTranslations();
                Logger.LogInfo("[Book Of Stones] Listing bundle assets:");

                // This list is used only for logging. Each lookup below calls GetAllAssetNames
                // again and takes the first match.
                string[] stoneAssetNames = peakBundle.GetAllAssetNames();

                foreach (string name in stoneAssetNames)
                {
                    Logger.LogInfo("[Book Of Stones] Asset: " + name);
                }

                // Петрифай — ищем любой ассет, заканчивающийся на petrify-build.ogg
                string transformSoundKey = null;

                foreach (string name in peakBundle.GetAllAssetNames())
                {
                    // Suffix match ignoring case, so any folder prefix is accepted. The first
                    // matching name wins when several end the same way.
                    if (name.EndsWith("petrify-build.ogg", System.StringComparison.OrdinalIgnoreCase))
                    {
                        transformSoundKey = name;
                        break;
                    }
                }

                if (transformSoundKey != null)
                {
                    // The key was found but the load can still return null, for example when the
                    // asset is not an AudioClip. The two outcomes are logged separately.
                    StoneTransformationSound = peakBundle.LoadAsset<AudioClip>(transformSoundKey);

                    if (StoneTransformationSound != null)
                    {
                        Logger.LogInfo(
                            "[Book Of Stones] Original Petrify sound loaded: " +
                            transformSoundKey
                        );
                    }
                    else
                    {
                        Logger.LogError(
                            "[Book Of Stones] Failed to load Petrify sound: " +
                            transformSoundKey
                        );
                    }
                }
                else
                {
                    Logger.LogError(
                        "[Book Of Stones] Petrify-Build.ogg not found!"
                    );
                }

                // Add stone curse sound
                string curseSoundKey = null;

                foreach (string name in peakBundle.GetAllAssetNames())
                {
                    // The suffix literal has an upper-case extension; the ignore-case comparison
                    // matches it against names of any casing.
                    if (name.EndsWith("sfx_stonecurse_apply.WAV", System.StringComparison.OrdinalIgnoreCase))
                    {
                        curseSoundKey = name;
                        break;
                    }
                }

                if (curseSoundKey != null)
                {
                    StoneCurseApplySound = peakBundle.LoadAsset<AudioClip>(curseSoundKey);

                    if (StoneCurseApplySound != null)
                    {
                        Logger.LogInfo(
                            "[Book Of Stones] StoneCurse sound loaded: " +
                            curseSoundKey
                        );
                    }
                    else
                    {
                        Logger.LogError(
                            "[Book Of Stones] Failed to load StoneCurse sound!"
                        );
                    }
                }
                else
                {
                    Logger.LogError(
                        "[Book Of Stones] SFX_StoneCurse_Apply.WAV not found!"
                    );
                }
				
				// Звук книги
                string bookSoundKey = null;

                foreach (string name in peakBundle.GetAllAssetNames())
                {
                    // Matches the text anywhere in the path, not just at the end, because no file
                    // extension is given here.
                    if (name.IndexOf("Stone_Curse_Muted_Transformation", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        bookSoundKey = name;
                        break;
                    }
                }

                if (bookSoundKey != null)
                {
                    StoneBookSound = peakBundle.LoadAsset<AudioClip>(bookSoundKey);

                    if (StoneBookSound != null)
                    {
                        Logger.LogInfo(
                            "[Book Of Stones] Book sound loaded: " +
                            bookSoundKey
                        );
                    }
                    else
                    {
                        Logger.LogError(
                            "[Book Of Stones] Failed to load book sound: " +
                            bookSoundKey
                        );
                    }
                }
                else
                {
                    Logger.LogError(
                        "[Book Of Stones] Stone_Curse_Muted_Transformation not found in AssetBundle!"
                    );
                }

                Logger.LogInfo("[Book Of Stones] Content registered!");

                // Loaded by exact path, unlike the sounds. If it fails, the texture block is
                // skipped entirely and the textures stay null.
                StoneMaterial = peakBundle.LoadAsset<Material>("assets/_МОД/materials/bookofstones/Челpetri/m_bookofstones_petrified.mat");

                if (StoneMaterial == null)
                {
                    Logger.LogError("[Book Of Stones] Failed to load stone material!");
                }
                else
                {
                    Logger.LogInfo("[Book Of Stones] Stone material loaded: " + StoneMaterial.name);
					
					
					// Load stone textures
					StoneTextureCrack = peakBundle.LoadAsset<Texture2D>("assets/_МОД/materials/bookofstones/Челpetri/a_crack (3).png");
					StoneTexture13    = peakBundle.LoadAsset<Texture2D>("assets/_МОД/materials/bookofstones/Челpetri/a_texture 13.png");
					StoneTexture60    = peakBundle.LoadAsset<Texture2D>("assets/_МОД/materials/bookofstones/Челpetri/a_texture 60.png");
					StoneTexture77    = peakBundle.LoadAsset<Texture2D>("assets/_МОД/materials/bookofstones/Челpetri/a_texture 77.png");
					
					CheckTexture("A_Crack (3).png", StoneTextureCrack);
					CheckTexture("A_Texture 13.png", StoneTexture13);
					CheckTexture("A_Texture 60.png", StoneTexture60);
					CheckTexture("A_Texture 77.png", StoneTexture77);
					
					// Assignment runs before the property dump, so the dump shows the textures as
					// set here.
					AssignStoneTextures();
					LogShaderTextureProperties();
					// Logged only when the material loaded. The icon lookup after this block runs
					// in both cases.
					Logger.LogInfo("[Book Of Stones] AssetBundle initialization finished!");
                }
					
                    // Загрузка иконки Stone Curse.
                    string iconKey = null;

                    // Outside the material branch, so the curse bar icon can load even when the
                    // stone material failed.
                    foreach (string name in peakBundle.GetAllAssetNames())
                    {
                        if (name.IndexOf("icon_stonecurse", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            iconKey = name;
                            break;
                        }
                    }

                    if (iconKey != null)
                    {
                        // Loaded as a Sprite because StoneCurseBar assigns it straight to an
                        // Image's sprite.
                        StoneCurseIcon = peakBundle.LoadAsset<Sprite>(iconKey);

                        if (StoneCurseIcon != null)
                        {
                            Logger.LogInfo("[Book Of Stones] Stone Curse icon loaded: " + iconKey);
                        }
                        else
                        {
                            Logger.LogError("[Book Of Stones] Failed to load Stone Curse icon as Sprite!");
                        }
                    }
                    else
                    {
                        Logger.LogError("[Book Of Stones] icon_stonecurse not found in AssetBundle!");
                    }

            }
        );
    }

    /// <summary>
    /// Stores one name row for the book item under the key GetNameIndex returns for
    /// THEBOOKOFSTONES. The 15 strings are positional per language, which is why one Spanish entry
    /// appears twice. The log reports the list's count, 15.
    /// </summary>
    private void RegisterBookNameTranslations()
    {
        string nameIndex = LocalizedText.GetNameIndex("THEBOOKOFSTONES");

        List<string> translations = new List<string>
        {
            "THE BOOK OF STONES",
            "LE LIVRE DES PIERRES",
            "IL LIBRO DELLE PIETRE",
            "DAS BUCH DER STEINE",
            "EL LIBRO DE LAS PIEDRAS",
            "EL LIBRO DE LAS PIEDRAS",
            "O LIVRO DAS PEDRAS",
            "КНИГА КАМНЕЙ",
            "КНИГА КАМЕНІВ",
            "石之书",
            "石之書",
            "石の書",
            "돌의 책",
            "KSIĘGA KAMIENI",
            "TAŞLARIN KİTABI"
        };

        // Assigning through the indexer replaces whatever row the key already held.
        LocalizedText.mainTable[nameIndex] = translations;

        Logger.LogInfo(
            "[Book Of Stones] Registered translations: " +
            nameIndex +
            " | Languages: " +
            translations.Count
        );
    }

    /// <summary>
    /// Maps the loaded textures onto shader slots: the crack texture to _Texture1, texture 60 to
    /// _Texture2, texture 77 to _Texture3, and texture 13 to _BaseTexture. A missing texture or
    /// slot only logs an error for that slot, and the others still get assigned.
    /// </summary>
    private void AssignStoneTextures()
    {
        if (StoneMaterial == null)
        {
            Logger.LogError("[Book Of Stones] Cannot assign textures: material is NULL!");
            return;
        }

        AssignTexture("_Texture1", StoneTextureCrack);
        AssignTexture("_Texture2", StoneTexture60);
        AssignTexture("_Texture3", StoneTexture77);

        // TEST ONLY:
        AssignTexture("_BaseTexture", StoneTexture13);

        Logger.LogInfo("[Book Of Stones] TEST: A_Texture 13 assigned to _BaseTexture!");

        Logger.LogInfo("[Book Of Stones] Stone textures assignment completed!");
    }

    /// <summary>
    /// Guards against both a null texture and a shader that lacks the named property, because
    /// SetTexture on an unknown name would not show up on the material. After assigning, it reads
    /// the slot back so the log shows what the material actually holds.
    /// </summary>
    private void AssignTexture(string propertyName, Texture2D texture)
    {
        if (texture == null)
        {
            Logger.LogError(
                "[Book Of Stones] Missing texture for " + propertyName
            );
            return;
        }

        if (StoneMaterial == null || !StoneMaterial.HasProperty(propertyName))
        {
            Logger.LogError(
                "[Book Of Stones] Shader property not found: " + propertyName
            );
            return;
        }

        StoneMaterial.SetTexture(propertyName, texture);

        Texture appliedTexture = StoneMaterial.GetTexture(propertyName);

        Logger.LogInfo(
            "[Book Of Stones] Assigned " +
            texture.name +
            " -> " +
            propertyName
        );

        Logger.LogInfo(
            "[Book Of Stones] Verification " +
            propertyName +
            ": " +
            (appliedTexture != null ? appliedTexture.name : "NULL")
        );
    }

    /// <summary>
    /// Only logs; a null texture is reported but nothing is retried or replaced.
    /// </summary>
    private void CheckTexture(string textureName, Texture2D texture)
    {
        if (texture == null)
        {
            Logger.LogError("[Book Of Stones] Texture FAILED to load: " + textureName);
        }
        else
        {
            Logger.LogInfo(
                "[Book Of Stones] Texture loaded successfully: " +
                texture.name +
                " | Size: " +
                texture.width + "x" + texture.height
            );
        }
    }

    /// <summary>
    /// Diagnostic dump of the material's shader. It logs each property's name and type plus its
    /// current value for textures, floats, ranges, colours and vectors. Other property types get
    /// only the name and type line. It does nothing if the material never loaded.
    /// </summary>
    private void LogShaderTextureProperties()
    {
        if (StoneMaterial == null)
            return;

        Shader shader = StoneMaterial.shader;

        if (shader == null)
        {
            Logger.LogError("[Book Of Stones] Shader is NULL!");
            return;
        }

        Logger.LogInfo("[Book Of Stones] ===== SHADER PROPERTY LIST =====");

        Logger.LogInfo("[Book Of Stones] Material: " + StoneMaterial.name);
        Logger.LogInfo("[Book Of Stones] Shader: " + shader.name);
        Logger.LogInfo(
            "[Book Of Stones] Shader supported: " +
            shader.isSupported
        );

        Logger.LogInfo(
            "[Book Of Stones] Property count: " +
            shader.GetPropertyCount()
        );

        Logger.LogInfo(
            "[Book Of Stones] Render queue: " +
            StoneMaterial.renderQueue
        );

        Logger.LogInfo(
            "[Book Of Stones] Keywords: " +
            string.Join(", ", StoneMaterial.shaderKeywords)
        );

        // The count is re-queried on each iteration; the loop only reads, so the property list
        // does not change while it runs.
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            string propertyName = shader.GetPropertyName(i);
            ShaderPropertyType propertyType = shader.GetPropertyType(i);

            Logger.LogInfo(
                "[Book Of Stones] Property [" +
                i + "] " +
                propertyName +
                " | Type: " +
                propertyType
            );

            if (propertyType == ShaderPropertyType.Texture)
            {
                Texture texture = StoneMaterial.GetTexture(propertyName);

                Logger.LogInfo(
                    "[Book Of Stones]    Texture: " +
                    (texture != null ? texture.name : "NULL")
                );
            }
            else if (propertyType == ShaderPropertyType.Float ||
                     propertyType == ShaderPropertyType.Range)
            {
                Logger.LogInfo(
                    "[Book Of Stones]    Float: " +
                    StoneMaterial.GetFloat(propertyName)
                );
            }
            else if (propertyType == ShaderPropertyType.Color)
            {
                Logger.LogInfo(
                    "[Book Of Stones]    Color: " +
                    StoneMaterial.GetColor(propertyName)
                );
            }
            else if (propertyType == ShaderPropertyType.Vector)
            {
                Logger.LogInfo(
                    "[Book Of Stones]    Vector: " +
                    StoneMaterial.GetVector(propertyName)
                );
            }
        }

        Logger.LogInfo("[Book Of Stones] ===== END SHADER PROPERTY LIST =====");
    }

}

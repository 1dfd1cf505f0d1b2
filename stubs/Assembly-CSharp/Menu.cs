// Stand-in for the game's main menu: characters, the character menu and map selection.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppAssets.Scripts.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2Cpp
{
    public enum ECharacter { Warrior, Ranger, Mage }

    public class CharacterData : Object
    {
        public ECharacter eCharacter;
    }

    public class MyButtonCharacter : MonoBehaviour
    {
        public CharacterData characterData;
    }

    public class CharacterInfoUI : MonoBehaviour
    {
        public CharacterData shown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterSelected(MyButtonCharacter btn) => shown = btn.characterData;
    }

    public class CharacterMenu : MonoBehaviour
    {
        public static ECharacter selectedCharacter;
        public MyButtonCharacter[] characterButtons = Array.Empty<MyButtonCharacter>();

        /// <summary>One button per character, made once.</summary>
        public void TryInit()
        {
            if (characterButtons.Length > 0) return;
            characterButtons = Enum.GetValues<ECharacter>().Select(character =>
            {
                var button = new GameObject(character.ToString()).AddComponent<MyButtonCharacter>();
                button.transform.SetParent(transform);
                button.characterData = new CharacterData { eCharacter = character, name = character.ToString() };
                return button;
            }).ToArray();
        }

        public void OnSelectCharacter(MyButtonCharacter btn) => GetComponent<CharacterInfoUI>().OnCharacterSelected(btn);
        public void OnConfirmCharacter(MyButtonCharacter btn) => selectedCharacter = btn.characterData.eCharacter;
    }

    public class RunConfig
    {
        public MapData mapData;
        public int mapTierIndex;
    }

    public class MapSelectionUi : MonoBehaviour
    {
        public RunConfig runConfig = new RunConfig { mapData = new MapData { eMap = EMap.Forest } };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartMap() => MapController.StartNewMap(runConfig);

        /// <summary>Straight to the final fight, for testing.</summary>
        public void StartBossFightTest()
        {
            MapController.runConfig = runConfig;
            MapController.TestFinalBoss();
        }
    }

    public class MainMenu : MonoBehaviour
    {
        public GameObject mapSelection;

        public void GoToMapSelection() => mapSelection.SetActive(true);
    }
}

// The game's input actions: maps Player and UI with their keyboard, mouse and gamepad bindings and
// control schemes, in the shape of the class Unity's Input System generates from an input-actions
// asset. The project holds no such asset; the actions are written here from what the game reads.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

public partial class @GameInput: IInputActionCollection2, IDisposable
{
    /// <summary>
    /// Holds the asset built in the constructor. Every map, action, binding mask and device filter
    /// of this object lives on it. Each new GameInput builds a separate asset, so the enabled
    /// state, masks and device lists of one instance never reach another instance.
    /// </summary>
    public InputActionAsset asset { get; }
    /// <summary>
    /// Builds the asset from the JSON text below, then looks up both maps and all twenty-nine
    /// actions by name and caches them in readonly fields. Every lookup passes throwIfNotFound:
    /// true, so if an action is renamed in the JSON but its lookup string is not, construction
    /// throws instead of leaving a null field. Actions made from JSON start disabled. Callers must
    /// enable the whole asset, or one map through Player or UI, before any of the actions report
    /// input.
    /// </summary>
    public @GameInput()
    {
        // The JSON holds the whole input set: two maps, their actions and bindings, and four
        // control schemes. A binding's "groups" value is a semicolon list of scheme names, so
        // "Keyboard&Mouse;P1" puts a key in both groups, and a binding mask by group keeps only
        // the bindings that list that group. A "2DVector" entry with isComposite true is followed
        // directly by its up, down, left and right parts. Holding W and D through the WASD
        // composite gives a diagonal, which the composite's default mode normalizes to about
        // (0.71, 0.71).
        asset = InputActionAsset.FromJson(@"{
    ""name"": ""GameInput"",
    ""maps"": [
        {
            ""name"": ""Player"",
            ""id"": ""e64bbb19-fc70-57b3-947a-fd67de551993"",
            ""actions"": [
                {
                    ""name"": ""AnyKey"",
                    ""type"": ""Button"",
                    ""id"": ""7a035b1f-b38c-5c36-88d2-a26cb12b1547"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Move"",
                    ""type"": ""Value"",
                    ""id"": ""18b2ce90-3792-5fbe-a20a-0aac94ec8b74"",
                    ""expectedControlType"": ""Vector2"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": true
                },
                {
                    ""name"": ""MOVE_1"",
                    ""type"": ""Value"",
                    ""id"": ""c6212965-bbc0-5951-80cb-5a43756f1662"",
                    ""expectedControlType"": ""Vector2"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": true
                },
                {
                    ""name"": ""Look"",
                    ""type"": ""Value"",
                    ""id"": ""a860bf5b-cfe1-5ade-91ee-c7461381b798"",
                    ""expectedControlType"": ""Vector2"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": true
                },
                {
                    ""name"": ""Fire"",
                    ""type"": ""Button"",
                    ""id"": ""8905c1b9-d726-59be-bc20-a7866d178b0a"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Shoot"",
                    ""type"": ""Button"",
                    ""id"": ""68a38846-87b0-5cb9-a7d2-1a438cbe2d32"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Reload"",
                    ""type"": ""Button"",
                    ""id"": ""fc98132c-f4c4-5bb1-945c-df85f3f137f6"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Excute"",
                    ""type"": ""Button"",
                    ""id"": ""bfa7d7ee-eabf-52e9-8980-56dc186230b1"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""ChangeWeapon1"",
                    ""type"": ""Button"",
                    ""id"": ""7d15692a-1d30-5f87-bdf1-5bc7d26268f0"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""ChangeWeapon2"",
                    ""type"": ""Button"",
                    ""id"": ""2113c2ac-9944-5c98-ae05-c0909d86c9a5"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""UseWeapon1"",
                    ""type"": ""Button"",
                    ""id"": ""0cde6e73-21aa-517f-b65b-576d60d72793"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""UseWeapon2"",
                    ""type"": ""Button"",
                    ""id"": ""6a12269f-69ae-59b9-8aad-4a1ca9293ada"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""UseWeapon3"",
                    ""type"": ""Button"",
                    ""id"": ""899610f8-d9e5-52f8-b119-cac80809beee"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Skill1"",
                    ""type"": ""Button"",
                    ""id"": ""4378d9b0-e274-5d12-b81a-dc4e4f85f92c"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Skill2"",
                    ""type"": ""Button"",
                    ""id"": ""6ccf1f09-28d3-53cc-8bcb-aa3128b3c258"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""UseItem"",
                    ""type"": ""Button"",
                    ""id"": ""e3659bcf-0401-5eb3-9d47-090560a43f19"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""NextItem"",
                    ""type"": ""Button"",
                    ""id"": ""19eb339d-784f-54dc-940b-69549cc84721"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""LastItem"",
                    ""type"": ""Button"",
                    ""id"": ""c9852fe6-9ae3-50f2-8410-49189fada652"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Option"",
                    ""type"": ""Button"",
                    ""id"": ""4f570198-a431-5699-828a-e6093585ab55"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""EscKey"",
                    ""type"": ""Button"",
                    ""id"": ""0116bcd0-27b4-5803-96d4-89f22d5d50e7"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Open_Close_Setting_Panel"",
                    ""type"": ""Button"",
                    ""id"": ""8174cd2e-4716-5719-aecb-864b1d140649"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                }
            ],
            ""bindings"": [
                {
                    ""name"": """",
                    ""id"": ""c7fa8f2e-c9a0-5c7c-af56-b429f9f2d62e"",
                    ""path"": ""<Keyboard>/anyKey"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""AnyKey"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""98e97065-1ef4-5cfe-b4f6-e3b558af2999"",
                    ""path"": ""<Mouse>/leftButton"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""AnyKey"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""5dd7515a-b60d-5861-9e4a-4a2a3cf4cfa2"",
                    ""path"": ""<Gamepad>/start"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""AnyKey"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""d09879f2-18dc-54e8-a839-625eba90ecc4"",
                    ""path"": ""<Gamepad>/buttonSouth"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""AnyKey"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""WASD"",
                    ""id"": ""3524b21a-c99f-561a-8e47-e273c3b3e756"",
                    ""path"": ""2DVector"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": """",
                    ""action"": ""Move"",
                    ""isComposite"": true,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""up"",
                    ""id"": ""bcb68b14-7466-59ae-9a74-db1636067539"",
                    ""path"": ""<Keyboard>/w"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""down"",
                    ""id"": ""babb99bc-fc28-558e-a5ba-00439e25415d"",
                    ""path"": ""<Keyboard>/s"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""left"",
                    ""id"": ""7c426f82-480a-5398-8468-4c22bee9ffa3"",
                    ""path"": ""<Keyboard>/a"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""right"",
                    ""id"": ""54f8a932-c774-5823-8e0d-d01011ffb998"",
                    ""path"": ""<Keyboard>/d"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""Arrows"",
                    ""id"": ""0c310929-b3c5-5cc4-bc4d-20283d833ceb"",
                    ""path"": ""2DVector"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": """",
                    ""action"": ""Move"",
                    ""isComposite"": true,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""up"",
                    ""id"": ""f08b51a7-a5f8-542f-b7e0-48b729067e4c"",
                    ""path"": ""<Keyboard>/upArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""down"",
                    ""id"": ""5553a653-a152-5969-9af1-7db6dd275627"",
                    ""path"": ""<Keyboard>/downArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""left"",
                    ""id"": ""a71508d6-83f4-57f9-9960-8ab88ec6a3e1"",
                    ""path"": ""<Keyboard>/leftArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""right"",
                    ""id"": ""d98f4362-89d8-58b9-937a-703ddebe7c4e"",
                    ""path"": ""<Keyboard>/rightArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": """",
                    ""id"": ""6d219eab-da12-5b9a-b2fc-9dec0f0293bc"",
                    ""path"": ""<Gamepad>/leftStick"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Move"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""WASD"",
                    ""id"": ""67bbeb9c-c9df-54c9-898c-368c4222097b"",
                    ""path"": ""2DVector"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": """",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": true,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""up"",
                    ""id"": ""bc2ff28b-2bd1-5cb2-9fb8-dfae1d355951"",
                    ""path"": ""<Keyboard>/w"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""down"",
                    ""id"": ""3b63339d-d7f3-5852-9237-f3530491229e"",
                    ""path"": ""<Keyboard>/s"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""left"",
                    ""id"": ""7206add3-f7ad-502a-ad39-2caad6dfe84e"",
                    ""path"": ""<Keyboard>/a"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""right"",
                    ""id"": ""455d095f-e90f-51a3-bac0-c6b9b62e7dca"",
                    ""path"": ""<Keyboard>/d"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""Arrows"",
                    ""id"": ""088024e9-9613-5572-9b31-7f2d346bd826"",
                    ""path"": ""2DVector"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": """",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": true,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""up"",
                    ""id"": ""bb2c9366-59a3-50cf-912d-e25b1ad36e12"",
                    ""path"": ""<Keyboard>/upArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""down"",
                    ""id"": ""1beac112-bfb9-5698-945d-0ad6279c254f"",
                    ""path"": ""<Keyboard>/downArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""left"",
                    ""id"": ""2535a73b-6c3c-5c34-ac81-7666018634ce"",
                    ""path"": ""<Keyboard>/leftArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""right"",
                    ""id"": ""d2f48d36-680f-5928-9b45-b02c6a72231c"",
                    ""path"": ""<Keyboard>/rightArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": """",
                    ""id"": ""427894a2-8e6c-52c7-b117-cd2b4da75f42"",
                    ""path"": ""<Gamepad>/leftStick"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""MOVE_1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""c6f994df-2b56-5b24-9733-65233d31f750"",
                    ""path"": ""<Mouse>/position"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Look"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""71eae265-81fd-5fe3-aad8-ff22e09a0cf0"",
                    ""path"": ""<Gamepad>/rightStick"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Look"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""965f865a-6360-5a02-989d-a284e3696af2"",
                    ""path"": ""<Mouse>/leftButton"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Fire"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""abd2d360-c759-5938-8972-737b7949439c"",
                    ""path"": ""<Keyboard>/numpad0"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Fire"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""f2972f24-6b9a-5199-b38b-94986f5bf6da"",
                    ""path"": ""<Gamepad>/rightTrigger"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Fire"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""cc73b86f-45e5-540b-8156-15add3762d09"",
                    ""path"": ""<Mouse>/leftButton"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Shoot"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""6148076a-8b80-53da-a92d-08582467e3bb"",
                    ""path"": ""<Keyboard>/numpad0"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Shoot"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""7484da7c-fdc0-537d-98c9-d120c4dc61f4"",
                    ""path"": ""<Gamepad>/rightTrigger"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Shoot"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""d666d87e-0296-5901-9a88-68fdd52edffb"",
                    ""path"": ""<Mouse>/middleButton"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Reload"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""9cd75258-3743-5d33-a174-4be513948c7b"",
                    ""path"": ""<Keyboard>/numpadPeriod"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Reload"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""7c28e382-c742-5c84-bb91-d7e24955ad15"",
                    ""path"": ""<Gamepad>/buttonWest"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Reload"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""0e7b57f6-4ad7-57b7-9509-296d0ac71bff"",
                    ""path"": ""<Keyboard>/space"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Excute"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""1e89fbbe-e5b3-5a02-bb94-b6ed200452af"",
                    ""path"": ""<Keyboard>/numpadEnter"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Excute"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""9becc0a3-1358-58ff-8ef3-525c3d73e50c"",
                    ""path"": ""<Gamepad>/leftTrigger"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Excute"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""bd7e96ee-a0a4-5e29-88c4-2380cb4242ce"",
                    ""path"": ""<Mouse>/scroll/up"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""ChangeWeapon1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""63a062a5-864e-551e-8da9-a9515d3a99b9"",
                    ""path"": ""<Keyboard>/numpad7"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""ChangeWeapon1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""78a3bc26-9d1d-5390-b2b5-38884590ec41"",
                    ""path"": ""<Gamepad>/dpad/left"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""ChangeWeapon1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""199aef9f-4c0f-5a16-aded-aeccd5642962"",
                    ""path"": ""<Mouse>/scroll/down"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""ChangeWeapon2"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""222432c8-1ffd-576a-89b3-64eebb81480c"",
                    ""path"": ""<Keyboard>/numpad9"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""ChangeWeapon2"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""8810982f-20a6-5eb0-b52e-284ebe0df961"",
                    ""path"": ""<Gamepad>/dpad/right"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""ChangeWeapon2"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""0a02dd52-e88b-54d6-902f-92fe5f20292c"",
                    ""path"": ""<Keyboard>/1"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""UseWeapon1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""99de0065-0e82-5409-b0e9-e4a89eb24a0d"",
                    ""path"": ""<Keyboard>/numpadDivide"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""UseWeapon1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""c8ab9c6e-78fd-5222-b0bf-786fb2653a90"",
                    ""path"": ""<Keyboard>/2"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""UseWeapon2"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""c13c12fe-b4dc-54fd-b72d-3392965d83f1"",
                    ""path"": ""<Keyboard>/numpadMultiply"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""UseWeapon2"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""820c1e27-2dbc-5bec-851a-3e08b67efe9f"",
                    ""path"": ""<Keyboard>/3"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""UseWeapon3"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""d6ec1b67-28a7-5bad-8a9d-8aed65b43166"",
                    ""path"": ""<Keyboard>/numpadMinus"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""UseWeapon3"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""2f5c945b-f949-59e5-bde8-394b28283ad1"",
                    ""path"": ""<Mouse>/rightButton"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Skill1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""18510345-7600-5b62-b1e4-bb8ac07c03b4"",
                    ""path"": ""<Keyboard>/numpad4"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Skill1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""925eeeae-9048-5132-a716-b128ccafd355"",
                    ""path"": ""<Gamepad>/buttonEast"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Skill1"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""ed1ef9b0-968c-5962-b37d-cd2e09fbd0f2"",
                    ""path"": ""<Keyboard>/leftShift"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Skill2"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""19a507d9-1377-5bd9-9330-adc9654cb1dc"",
                    ""path"": ""<Keyboard>/numpad6"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Skill2"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""35bf24fb-a96a-5757-a744-484d8a3d94a0"",
                    ""path"": ""<Gamepad>/dpad/up"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Skill2"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""247d6c4c-f0d0-514a-8d9d-08549c78e77c"",
                    ""path"": ""<Keyboard>/f"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""UseItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""ab5ccf83-6a8e-50a7-b2ed-f40a4ab01a62"",
                    ""path"": ""<Keyboard>/numpad5"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""UseItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""5c233603-e529-5bbe-ae5e-ba32c5ff9b8d"",
                    ""path"": ""<Gamepad>/buttonNorth"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""UseItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""82d55fce-da59-5d7a-b557-d6fb4bbf6a5e"",
                    ""path"": ""<Keyboard>/r"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""NextItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""a84a1604-efc3-503b-9aed-e3595f7d137f"",
                    ""path"": ""<Keyboard>/numpad3"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""NextItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""4034a2ca-9729-5d62-86b4-6c72cdf76702"",
                    ""path"": ""<Gamepad>/rightShoulder"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""NextItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""4d2914ff-b4fd-5098-9cbf-512371ef133c"",
                    ""path"": ""<Keyboard>/q"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""LastItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""0f5067d0-7f9d-58bf-b9af-ab6eb8702d7c"",
                    ""path"": ""<Keyboard>/numpad1"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""LastItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""5d968146-9303-5668-969c-79778e7d1522"",
                    ""path"": ""<Gamepad>/leftShoulder"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""LastItem"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""f197c0b2-5703-5492-b751-d88f0a2feb91"",
                    ""path"": ""<Keyboard>/e"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Option"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""40d5a853-8a9a-582e-a16d-61c18db7e066"",
                    ""path"": ""<Keyboard>/numpad2"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P2"",
                    ""action"": ""Option"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""f181f2b2-cb64-5431-a65a-93e49587de4c"",
                    ""path"": ""<Gamepad>/buttonSouth"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Option"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""23ae5d3e-9a05-516d-aeed-75e2009137ae"",
                    ""path"": ""<Keyboard>/escape"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""EscKey"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""ba0112ec-5d63-591d-87a9-4a8a625cb515"",
                    ""path"": ""<Gamepad>/start"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""EscKey"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""8c555c02-f283-5867-a814-5e5703a19fb9"",
                    ""path"": ""<Keyboard>/tab"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse;P1"",
                    ""action"": ""Open_Close_Setting_Panel"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""f3cb66d4-d1f2-5ade-ba6e-d9d624e559b1"",
                    ""path"": ""<Gamepad>/select"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad;P1;P2"",
                    ""action"": ""Open_Close_Setting_Panel"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                }
            ]
        },
        {
            ""name"": ""UI"",
            ""id"": ""ffbce746-d820-54b2-af4e-6a908e20f569"",
            ""actions"": [
                {
                    ""name"": ""Navigate"",
                    ""type"": ""PassThrough"",
                    ""id"": ""b57cba90-f8f6-5039-9d56-f81299a19f2b"",
                    ""expectedControlType"": ""Vector2"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Submit"",
                    ""type"": ""Button"",
                    ""id"": ""efe13750-bb93-5fe4-bad4-7bb6dde7b9d6"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Cancel"",
                    ""type"": ""Button"",
                    ""id"": ""12a304df-e01b-585e-9594-e39a4a1c53f0"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Point"",
                    ""type"": ""PassThrough"",
                    ""id"": ""16c28296-56df-5294-a2fc-c4da4105ce1e"",
                    ""expectedControlType"": ""Vector2"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""Click"",
                    ""type"": ""PassThrough"",
                    ""id"": ""c4b6556c-880a-58b2-8c21-067aec070eb0"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""ScrollWheel"",
                    ""type"": ""PassThrough"",
                    ""id"": ""4df2756b-d2c0-56d7-8411-69c1e9f89fb0"",
                    ""expectedControlType"": ""Vector2"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""MiddleClick"",
                    ""type"": ""PassThrough"",
                    ""id"": ""56124412-a241-5db5-a0cd-fe82a0f077d9"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                },
                {
                    ""name"": ""RightClick"",
                    ""type"": ""PassThrough"",
                    ""id"": ""41824982-0268-5ba6-b85f-b87c909df153"",
                    ""expectedControlType"": ""Button"",
                    ""processors"": """",
                    ""interactions"": """",
                    ""initialStateCheck"": false
                }
            ],
            ""bindings"": [
                {
                    ""name"": """",
                    ""id"": ""60cbf2b4-f9d6-56da-8385-683d67e63798"",
                    ""path"": ""<Gamepad>/leftStick"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""d191b5ed-a0b6-5f0d-91f1-67bd17c70e2f"",
                    ""path"": ""<Gamepad>/dpad"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""WASD"",
                    ""id"": ""702f8d2b-99cf-5274-8eb4-259df7561c9f"",
                    ""path"": ""2DVector"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": """",
                    ""action"": ""Navigate"",
                    ""isComposite"": true,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""up"",
                    ""id"": ""35fd88e6-3bdc-5757-a0b6-adebd5f5256b"",
                    ""path"": ""<Keyboard>/w"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""down"",
                    ""id"": ""d8c8d58a-5ac6-59e9-8b4b-43211da470d2"",
                    ""path"": ""<Keyboard>/s"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""left"",
                    ""id"": ""a6d2b849-19e4-5113-b371-7909a72f87b3"",
                    ""path"": ""<Keyboard>/a"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""right"",
                    ""id"": ""3400db5b-b259-5035-9ab3-e604d4f9a8b7"",
                    ""path"": ""<Keyboard>/d"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""Arrows"",
                    ""id"": ""9d64ea69-068f-5562-829e-ca9dcd66f0e1"",
                    ""path"": ""2DVector"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": """",
                    ""action"": ""Navigate"",
                    ""isComposite"": true,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": ""up"",
                    ""id"": ""5af01894-b83a-5044-855e-93f4b7cdd46f"",
                    ""path"": ""<Keyboard>/upArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""down"",
                    ""id"": ""2efc3e83-aa16-5ac2-932d-1e42511923fd"",
                    ""path"": ""<Keyboard>/downArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""left"",
                    ""id"": ""4855f953-911f-5325-a776-8e7373e72d3f"",
                    ""path"": ""<Keyboard>/leftArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": ""right"",
                    ""id"": ""7224c1ee-e91b-5f82-82bc-9d5d3d84891d"",
                    ""path"": ""<Keyboard>/rightArrow"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Navigate"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": true
                },
                {
                    ""name"": """",
                    ""id"": ""89a042f1-92f7-5d18-921d-473c4e6b8e31"",
                    ""path"": ""<Keyboard>/enter"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Submit"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""8e5e4bbd-ebcd-5209-b034-2afe58932f71"",
                    ""path"": ""<Keyboard>/space"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Submit"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""8d7d4ae5-3c37-58a6-91e2-42886b2cfeb2"",
                    ""path"": ""<Gamepad>/buttonSouth"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad"",
                    ""action"": ""Submit"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""359f72fc-de8f-531d-b46a-22ae9c5a5b48"",
                    ""path"": ""<Keyboard>/escape"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Cancel"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""f43895fb-9af6-5363-b413-b301caaa78b7"",
                    ""path"": ""<Gamepad>/buttonEast"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Gamepad"",
                    ""action"": ""Cancel"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""1fd60f73-d6ab-5510-b046-e1778f46e96b"",
                    ""path"": ""<Mouse>/position"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Point"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""b3c5b18b-2cac-55f3-ba1d-eb1751b12cd1"",
                    ""path"": ""<Mouse>/leftButton"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""Click"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""6a6d7a91-199d-523e-9c5c-4497b0a4761a"",
                    ""path"": ""<Mouse>/scroll"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""ScrollWheel"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""4091723a-9456-50f0-972c-16442730b8cf"",
                    ""path"": ""<Mouse>/middleButton"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""MiddleClick"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                },
                {
                    ""name"": """",
                    ""id"": ""97ea885a-c240-5c9b-abcb-bd0a5ee53571"",
                    ""path"": ""<Mouse>/rightButton"",
                    ""interactions"": """",
                    ""processors"": """",
                    ""groups"": ""Keyboard&Mouse"",
                    ""action"": ""RightClick"",
                    ""isComposite"": false,
                    ""isPartOfComposite"": false
                }
            ]
        }
    ],
    ""controlSchemes"": [
        {
            ""name"": ""Keyboard&Mouse"",
            ""bindingGroup"": ""Keyboard&Mouse"",
            ""devices"": [
                {
                    ""devicePath"": ""<Keyboard>"",
                    ""isOptional"": false,
                    ""isOR"": false
                },
                {
                    ""devicePath"": ""<Mouse>"",
                    ""isOptional"": false,
                    ""isOR"": false
                }
            ]
        },
        {
            ""name"": ""Gamepad"",
            ""bindingGroup"": ""Gamepad"",
            ""devices"": [
                {
                    ""devicePath"": ""<Gamepad>"",
                    ""isOptional"": false,
                    ""isOR"": false
                }
            ]
        },
        {
            ""name"": ""P1"",
            ""bindingGroup"": ""P1"",
            ""devices"": [
                {
                    ""devicePath"": ""<Keyboard>"",
                    ""isOptional"": true,
                    ""isOR"": false
                },
                {
                    ""devicePath"": ""<Mouse>"",
                    ""isOptional"": true,
                    ""isOR"": false
                },
                {
                    ""devicePath"": ""<Gamepad>"",
                    ""isOptional"": true,
                    ""isOR"": false
                }
            ]
        },
        {
            ""name"": ""P2"",
            ""bindingGroup"": ""P2"",
            ""devices"": [
                {
                    ""devicePath"": ""<Keyboard>"",
                    ""isOptional"": true,
                    ""isOR"": false
                },
                {
                    ""devicePath"": ""<Gamepad>"",
                    ""isOptional"": true,
                    ""isOR"": false
                }
            ]
        }
    ]
}");
        // Player
        m_Player = asset.FindActionMap("Player", throwIfNotFound: true);
        // AnyKey reacts to any keyboard key or the left mouse button, both in the Keyboard&Mouse
        // and P1 groups. On a gamepad it reacts to Start or the south face button, in Gamepad, P1
        // and P2. The keyboard carries no P2 binding here, so under a P2 mask only a gamepad can
        // trigger it. Its controls overlap other actions: the left mouse button also drives Fire
        // and Shoot, the south button also drives Option, and Start also drives EscKey.
        m_Player_AnyKey = m_Player.FindAction("AnyKey", throwIfNotFound: true);
        // Move is a Value action of type Vector2. P1 drives it with the WASD composite, P2 with
        // the Arrows composite, and a gamepad in either slot with the left stick. A Value action
        // follows the most actuated bound control. For example, holding D gives (1, 0) with
        // magnitude 1, while the stick held at (0, 0.4) has magnitude 0.4, so Move reports (1, 0).
        // Its initial state check reads a key that is already held when the action is enabled,
        // without waiting for a new press.
        m_Player_Move = m_Player.FindAction("Move", throwIfNotFound: true);
        // MOVE_1 carries the same bindings as Move, composite for composite and part for part:
        // WASD for P1, Arrows for P2, and the left stick for gamepads. The two actions therefore
        // report the same value for the same input. Each binding is declared separately in the
        // JSON, so rebinding a key on one of them leaves the other unchanged.
        m_Player_MOVE_1 = m_Player.FindAction("MOVE_1", throwIfNotFound: true);
        // Look is bound to the mouse position for Keyboard&Mouse and P1, and to the right stick
        // for gamepads in P1 and P2. The mouse gives an absolute screen position in pixels, while
        // the stick gives a direction between -1 and 1 on each axis. For example, a mouse at the
        // centre of a 1920 by 1080 screen reads (960, 540), but the stick pushed halfway right
        // reads about (0.5, 0). Code that reads Look has to tell these two cases apart. P2's
        // keyboard has no Look binding.
        m_Player_Look = m_Player.FindAction("Look", throwIfNotFound: true);
        // Fire is bound to the left mouse button for P1, the numpad 0 key for P2 and the right
        // trigger for gamepads. The trigger is an analog axis. As a Button it counts as pressed
        // once it passes the Input System's press point, which is 0.5 by default.
        m_Player_Fire = m_Player.FindAction("Fire", throwIfNotFound: true);
        // Shoot has exactly the same three bindings as Fire: left mouse button, numpad 0 and right
        // trigger. One press therefore triggers both actions whenever the Player map is enabled.
        // Code that listens to both will see one physical press twice.
        m_Player_Shoot = m_Player.FindAction("Shoot", throwIfNotFound: true);
        // Reload uses the middle mouse button for P1, the numpad period key for P2 and the west
        // face button for gamepads.
        m_Player_Reload = m_Player.FindAction("Reload", throwIfNotFound: true);
        // Excute is bound to space for P1, numpad Enter for P2 and the left trigger for gamepads.
        // Space is also UI Submit. When both maps are enabled, pressing space fires Excute and
        // Submit together.
        m_Player_Excute = m_Player.FindAction("Excute", throwIfNotFound: true);
        // ChangeWeapon1 uses the upward half of the mouse scroll axis for P1, numpad 7 for P2 and
        // the d-pad left for gamepads. Because the scroll half is read as a Button, scrolling the
        // wheel up counts as a press.
        m_Player_ChangeWeapon1 = m_Player.FindAction("ChangeWeapon1", throwIfNotFound: true);
        // ChangeWeapon2 mirrors ChangeWeapon1. It uses scroll down for P1, numpad 9 for P2 and the
        // d-pad right for gamepads.
        m_Player_ChangeWeapon2 = m_Player.FindAction("ChangeWeapon2", throwIfNotFound: true);
        // UseWeapon1 has only keyboard bindings: the 1 key for P1 and numpad divide for P2. No
        // gamepad control reaches it, so a player on a gamepad cannot pick this slot directly;
        // that player can only step through weapons with the d-pad bindings of ChangeWeapon1 and
        // ChangeWeapon2.
        m_Player_UseWeapon1 = m_Player.FindAction("UseWeapon1", throwIfNotFound: true);
        // UseWeapon2 is bound to the 2 key for P1 and numpad multiply for P2. Like UseWeapon1 and
        // UseWeapon3, it has no gamepad binding.
        m_Player_UseWeapon2 = m_Player.FindAction("UseWeapon2", throwIfNotFound: true);
        // UseWeapon3 is bound to the 3 key for P1 and numpad minus for P2, and has no gamepad
        // binding.
        m_Player_UseWeapon3 = m_Player.FindAction("UseWeapon3", throwIfNotFound: true);
        // Skill1 uses the right mouse button for P1, numpad 4 for P2 and the east face button for
        // gamepads. The east button is also UI Cancel, so with both maps enabled one press reaches
        // both actions.
        m_Player_Skill1 = m_Player.FindAction("Skill1", throwIfNotFound: true);
        // Skill2 uses left Shift for P1, numpad 6 for P2 and the d-pad up for gamepads. The d-pad
        // is also bound, as a whole, to UI Navigate, so pressing up reaches both actions when both
        // maps are enabled.
        m_Player_Skill2 = m_Player.FindAction("Skill2", throwIfNotFound: true);
        // UseItem uses the F key for P1, numpad 5 for P2 and the north face button for gamepads.
        m_Player_UseItem = m_Player.FindAction("UseItem", throwIfNotFound: true);
        // NextItem uses R for P1, numpad 3 for P2 and the right shoulder button for gamepads.
        // LastItem uses the matching left-side controls.
        m_Player_NextItem = m_Player.FindAction("NextItem", throwIfNotFound: true);
        // LastItem uses Q for P1, numpad 1 for P2 and the left shoulder button for gamepads,
        // mirroring NextItem.
        m_Player_LastItem = m_Player.FindAction("LastItem", throwIfNotFound: true);
        // Option uses E for P1, numpad 2 for P2 and the south face button for gamepads. The south
        // button is shared with AnyKey and with UI Submit, so on a gamepad one press can trigger
        // all three actions.
        m_Player_Option = m_Player.FindAction("Option", throwIfNotFound: true);
        // EscKey is bound to Escape for P1 and to Start for gamepads in P1 and P2. P2's keyboard
        // has no binding. Escape is also UI Cancel, and Start is also AnyKey.
        m_Player_EscKey = m_Player.FindAction("EscKey", throwIfNotFound: true);
        // Open_Close_Setting_Panel is bound to Tab for P1 and to the Select button for gamepads.
        // P2's keyboard has no binding for it.
        m_Player_Open_Close_Setting_Panel = m_Player.FindAction("Open_Close_Setting_Panel", throwIfNotFound: true);
        // UI
        m_UI = asset.FindActionMap("UI", throwIfNotFound: true);
        // UI Navigate is a PassThrough action. Unlike Move, it does not pick the most actuated
        // control: every change from any bound control is passed on as it happens, and ReadValue
        // returns the value of whichever control changed last. It is fed by the left stick and the
        // d-pad for Gamepad, and by both the WASD and Arrows composites for Keyboard&Mouse.
        m_UI_Navigate = m_UI.FindAction("Navigate", throwIfNotFound: true);
        // Submit is bound to Enter and Space for Keyboard&Mouse and to the south face button for
        // Gamepad. UI bindings list no P1 or P2 group. A binding mask by P1 or P2 therefore leaves
        // this action, and the rest of the UI map, with no active binding.
        m_UI_Submit = m_UI.FindAction("Submit", throwIfNotFound: true);
        // Cancel is bound to Escape for Keyboard&Mouse and to the east face button for Gamepad.
        // These are the same controls as EscKey's keyboard binding and Skill1's gamepad binding.
        m_UI_Cancel = m_UI.FindAction("Cancel", throwIfNotFound: true);
        // Point passes the mouse position through in screen pixels. It is bound only for
        // Keyboard&Mouse, so it has no gamepad source.
        m_UI_Point = m_UI.FindAction("Point", throwIfNotFound: true);
        // Click passes the left mouse button through. The same button also drives AnyKey, Fire and
        // Shoot in the Player map.
        m_UI_Click = m_UI.FindAction("Click", throwIfNotFound: true);
        // ScrollWheel passes the whole mouse scroll vector through, whereas ChangeWeapon1 and
        // ChangeWeapon2 each read one half of the same scroll axis as a button.
        m_UI_ScrollWheel = m_UI.FindAction("ScrollWheel", throwIfNotFound: true);
        // MiddleClick passes the middle mouse button through, the same button that P1 uses for
        // Reload.
        m_UI_MiddleClick = m_UI.FindAction("MiddleClick", throwIfNotFound: true);
        // RightClick passes the right mouse button through, the same button that P1 uses for
        // Skill1.
        m_UI_RightClick = m_UI.FindAction("RightClick", throwIfNotFound: true);
    }

    /// <summary>
    /// Destroys the asset that this instance built. Each GameInput owns its own asset, so every
    /// instance needs its own Dispose call. The cached map and action fields still point into the
    /// destroyed asset afterwards, so the instance should not be used once it has been disposed.
    /// </summary>
    public void Dispose()
    {
        UnityEngine.Object.Destroy(asset);
    }

    /// <summary>
    /// Filters the bindings of every action in both maps at once. For example, a mask made with
    /// InputBinding.MaskByGroup("P2") leaves Move on the Arrows composite and the left stick,
    /// because WASD lists only P1. The same mask leaves the UI map with no bindings, because no UI
    /// binding lists P2. Setting null removes the filter.
    /// </summary>
    public InputBinding? bindingMask
    {
        get => asset.bindingMask;
        set => asset.bindingMask = value;
    }

    /// <summary>
    /// Restricts which devices the asset's actions may bind to; null allows all devices. For
    /// example, giving one instance a single gamepad and a second instance another gamepad keeps
    /// the two sticks from both moving the same Move action. This works together with bindingMask
    /// to split two players across separate GameInput instances.
    /// </summary>
    public ReadOnlyArray<InputDevice>? devices
    {
        get => asset.devices;
        set => asset.devices = value;
    }

    /// <summary>
    /// Exposes the four schemes declared in the JSON. Keyboard&amp;Mouse needs both a keyboard and
    /// a mouse. Gamepad needs one gamepad. P1 marks the keyboard, mouse and gamepad as optional,
    /// and P2 marks the keyboard and gamepad as optional, so either player scheme matches a setup
    /// where only some of those devices are present.
    /// </summary>
    public ReadOnlyArray<InputControlScheme> controlSchemes => asset.controlSchemes;

    /// <summary>
    /// Answers true only for actions that belong to this instance's asset. An action with the same
    /// name from another GameInput instance returns false, because every instance builds its own
    /// asset.
    /// </summary>
    public bool Contains(InputAction action)
    {
        return asset.Contains(action);
    }

    /// <summary>
    /// Walks the actions of both maps in the asset, Player first and then UI, as they are declared
    /// in the JSON: twenty-one Player actions followed by eight UI actions.
    /// </summary>
    public IEnumerator<InputAction> GetEnumerator()
    {
        return asset.GetEnumerator();
    }

    /// <summary>
    /// Serves non-generic foreach and LINQ callers by forwarding to the typed enumerator above, so
    /// both forms see the same sequence of actions.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Enables every action in both maps together. While both maps are on, controls shared between
    /// them reach both: W drives Move and Navigate, Space drives Excute and Submit, and Escape
    /// drives EscKey and Cancel. Enabling only Player or only UI through their structs avoids this
    /// overlap.
    /// </summary>
    public void Enable()
    {
        asset.Enable();
    }

    /// <summary>
    /// Disables every action in both maps, whichever of them was enabled through this object or
    /// through the Player or UI structs.
    /// </summary>
    public void Disable()
    {
        asset.Disable();
    }

    /// <summary>
    /// Lists every binding of both maps in declaration order. Composite headers such as WASD appear
    /// as their own entries, each followed by its four part bindings.
    /// </summary>
    public IEnumerable<InputBinding> bindings => asset.bindings;

    /// <summary>
    /// Searches both maps of this asset by action name, by "Map/Action" form or by id. No action
    /// name repeats between Player and UI, so a plain name such as "Submit" resolves to exactly one
    /// action. With throwIfNotFound false, a miss returns null; with true, a miss throws.
    /// </summary>
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        return asset.FindAction(actionNameOrId, throwIfNotFound);
    }

    /// <summary>
    /// Returns the index, within the found action's own binding list, of the first binding that
    /// matches the mask, and hands that action out; if nothing matches, it returns -1. For example,
    /// a mask with the path "&lt;Keyboard&gt;/space" finds Excute first, because the Player map
    /// precedes UI Submit, and returns 0, because space is Excute's first binding.
    /// </summary>
    public int FindBinding(InputBinding bindingMask, out InputAction action)
    {
        return asset.FindBinding(bindingMask, out action);
    }

    // Player
    private readonly InputActionMap m_Player;
    /// <summary>
    /// Each Player action field is set once in the constructor and then only read, through the
    /// accessors of the PlayerActions struct. Caching the actions here spares callers a search by
    /// name on every read.
    /// </summary>
    private readonly InputAction m_Player_AnyKey;
    private readonly InputAction m_Player_Move;
    private readonly InputAction m_Player_MOVE_1;
    private readonly InputAction m_Player_Look;
    private readonly InputAction m_Player_Fire;
    private readonly InputAction m_Player_Shoot;
    private readonly InputAction m_Player_Reload;
    private readonly InputAction m_Player_Excute;
    private readonly InputAction m_Player_ChangeWeapon1;
    private readonly InputAction m_Player_ChangeWeapon2;
    private readonly InputAction m_Player_UseWeapon1;
    private readonly InputAction m_Player_UseWeapon2;
    private readonly InputAction m_Player_UseWeapon3;
    private readonly InputAction m_Player_Skill1;
    private readonly InputAction m_Player_Skill2;
    private readonly InputAction m_Player_UseItem;
    private readonly InputAction m_Player_NextItem;
    private readonly InputAction m_Player_LastItem;
    private readonly InputAction m_Player_Option;
    private readonly InputAction m_Player_EscKey;
    private readonly InputAction m_Player_Open_Close_Setting_Panel;
    /// <summary>
    /// Wraps the Player map in a small value type. It holds only a reference to the owning
    /// GameInput, so copies are cheap, and every copy reads the same cached actions. Enabling the
    /// map through one copy enables it for all of them.
    /// </summary>
    public struct PlayerActions
    {
        private @GameInput m_Wrapper;
        /// <summary>
        /// Stores the GameInput whose cached actions every property below returns. A
        /// default-constructed struct holds null instead, and its properties then throw when read.
        /// </summary>
        public PlayerActions(@GameInput wrapper) { m_Wrapper = wrapper; }
        /// <summary>
        /// A Button action that is not tied to a single device; the triggered property or
        /// WasPressedThisFrame reports a new press from any of its bound controls.
        /// </summary>
        public InputAction @AnyKey => m_Wrapper.m_Player_AnyKey;
        /// <summary>
        /// Read with ReadValue&lt;Vector2&gt;(). Each axis falls between -1 and 1 for both the
        /// composites and the stick.
        /// </summary>
        public InputAction @Move => m_Wrapper.m_Player_Move;
        /// <summary>
        /// Read the same way as Move. Because the bindings are the same, the two values match for
        /// the same input.
        /// </summary>
        public InputAction @MOVE_1 => m_Wrapper.m_Player_MOVE_1;
        /// <summary>
        /// Read with ReadValue&lt;Vector2&gt;(). The result is a pixel position when the mouse
        /// drives the action and a stick direction between -1 and 1 when a gamepad drives it.
        /// </summary>
        public InputAction @Look => m_Wrapper.m_Player_Look;
        /// <summary>
        /// A Button action. ReadValue&lt;float&gt;() gives 0 or 1 for the mouse or numpad key and a
        /// value from 0 to 1 for the trigger.
        /// </summary>
        public InputAction @Fire => m_Wrapper.m_Player_Fire;
        /// <summary>
        /// Shares every control with Fire, so any check on this action also fires on Fire's input.
        /// </summary>
        public InputAction @Shoot => m_Wrapper.m_Player_Shoot;
        /// <summary>
        /// A Button action with a single press per control: the middle mouse button, numpad period
        /// or the west face button.
        /// </summary>
        public InputAction @Reload => m_Wrapper.m_Player_Reload;
        /// <summary>
        /// A Button action. Space also submits in the UI map when that map is enabled.
        /// </summary>
        public InputAction @Excute => m_Wrapper.m_Player_Excute;
        /// <summary>
        /// A Button action. The mouse half comes from the scroll axis, not from a physical button.
        /// </summary>
        public InputAction @ChangeWeapon1 => m_Wrapper.m_Player_ChangeWeapon1;
        /// <summary>
        /// A Button action that mirrors ChangeWeapon1 in the opposite direction.
        /// </summary>
        public InputAction @ChangeWeapon2 => m_Wrapper.m_Player_ChangeWeapon2;
        /// <summary>
        /// A keyboard-only Button action; on a gamepad it never triggers.
        /// </summary>
        public InputAction @UseWeapon1 => m_Wrapper.m_Player_UseWeapon1;
        /// <summary>
        /// A keyboard-only Button action, like UseWeapon1.
        /// </summary>
        public InputAction @UseWeapon2 => m_Wrapper.m_Player_UseWeapon2;
        /// <summary>
        /// A keyboard-only Button action, like UseWeapon1 and UseWeapon2.
        /// </summary>
        public InputAction @UseWeapon3 => m_Wrapper.m_Player_UseWeapon3;
        /// <summary>
        /// A Button action whose gamepad east button is also UI Cancel.
        /// </summary>
        public InputAction @Skill1 => m_Wrapper.m_Player_Skill1;
        /// <summary>
        /// A Button action whose gamepad d-pad up also feeds UI Navigate.
        /// </summary>
        public InputAction @Skill2 => m_Wrapper.m_Player_Skill2;
        /// <summary>
        /// A Button action on F, numpad 5 or the north face button.
        /// </summary>
        public InputAction @UseItem => m_Wrapper.m_Player_UseItem;
        /// <summary>
        /// A Button action on R, numpad 3 or the right shoulder button.
        /// </summary>
        public InputAction @NextItem => m_Wrapper.m_Player_NextItem;
        /// <summary>
        /// A Button action on Q, numpad 1 or the left shoulder button.
        /// </summary>
        public InputAction @LastItem => m_Wrapper.m_Player_LastItem;
        /// <summary>
        /// A Button action whose gamepad south button is shared with AnyKey and UI Submit.
        /// </summary>
        public InputAction @Option => m_Wrapper.m_Player_Option;
        /// <summary>
        /// A Button action with no P2 keyboard binding. Its gamepad Start is also AnyKey.
        /// </summary>
        public InputAction @EscKey => m_Wrapper.m_Player_EscKey;
        /// <summary>
        /// A Button action on Tab or the gamepad Select button, with no P2 keyboard binding.
        /// </summary>
        public InputAction @Open_Close_Setting_Panel => m_Wrapper.m_Player_Open_Close_Setting_Panel;
        /// <summary>
        /// Returns the Player map cached in the constructor. Enable, Disable, enabled and the
        /// implicit conversion all route through this call.
        /// </summary>
        public InputActionMap Get() { return m_Wrapper.m_Player; }
        /// <summary>
        /// Enables only the Player map and leaves the UI map as it is. For example, enabling Player
        /// and disabling UI lets W move the player without also moving the menu selection.
        /// </summary>
        public void Enable() { Get().Enable(); }
        /// <summary>
        /// Disables only the Player map. The UI map, and any enabled state set on it, stay as they
        /// were.
        /// </summary>
        public void Disable() { Get().Disable(); }
        /// <summary>
        /// Reflects the state of the shared map, so every copy of the struct reports the same
        /// value.
        /// </summary>
        public bool enabled => Get().enabled;
        /// <summary>
        /// Lets a PlayerActions value be passed wherever an InputActionMap is expected, by handing
        /// over the cached map.
        /// </summary>
        public static implicit operator InputActionMap(PlayerActions set) { return set.Get(); }
    }
    /// <summary>
    /// Creates a fresh struct on each read. Only the GameInput reference is stored in it, and every
    /// instance it creates reaches the same map and actions.
    /// </summary>
    public PlayerActions @Player => new PlayerActions(this);

    // UI
    private readonly InputActionMap m_UI;
    /// <summary>
    /// Each UI action field is set once in the constructor and then only read, through the
    /// accessors of the UIActions struct.
    /// </summary>
    private readonly InputAction m_UI_Navigate;
    private readonly InputAction m_UI_Submit;
    private readonly InputAction m_UI_Cancel;
    private readonly InputAction m_UI_Point;
    private readonly InputAction m_UI_Click;
    private readonly InputAction m_UI_ScrollWheel;
    private readonly InputAction m_UI_MiddleClick;
    private readonly InputAction m_UI_RightClick;
    /// <summary>
    /// Wraps the UI map in the same way PlayerActions wraps Player. It holds only the owning
    /// GameInput reference, so all copies share one map and one enabled state.
    /// </summary>
    public struct UIActions
    {
        private @GameInput m_Wrapper;
        /// <summary>
        /// Stores the owner whose cached UI actions every property below returns. A
        /// default-constructed struct has none, and its properties then throw.
        /// </summary>
        public UIActions(@GameInput wrapper) { m_Wrapper = wrapper; }
        /// <summary>
        /// A PassThrough Vector2 action; its value comes from the bound control that changed most
        /// recently.
        /// </summary>
        public InputAction @Navigate => m_Wrapper.m_UI_Navigate;
        /// <summary>
        /// A Button action on Enter, Space or the gamepad south button.
        /// </summary>
        public InputAction @Submit => m_Wrapper.m_UI_Submit;
        /// <summary>
        /// A Button action on Escape or the gamepad east button.
        /// </summary>
        public InputAction @Cancel => m_Wrapper.m_UI_Cancel;
        /// <summary>
        /// A PassThrough Vector2 action giving the mouse position in screen pixels.
        /// </summary>
        public InputAction @Point => m_Wrapper.m_UI_Point;
        /// <summary>
        /// A PassThrough button on the left mouse button.
        /// </summary>
        public InputAction @Click => m_Wrapper.m_UI_Click;
        /// <summary>
        /// A PassThrough Vector2 action carrying the full scroll vector each time it changes.
        /// </summary>
        public InputAction @ScrollWheel => m_Wrapper.m_UI_ScrollWheel;
        /// <summary>
        /// A PassThrough button on the middle mouse button.
        /// </summary>
        public InputAction @MiddleClick => m_Wrapper.m_UI_MiddleClick;
        /// <summary>
        /// A PassThrough button on the right mouse button.
        /// </summary>
        public InputAction @RightClick => m_Wrapper.m_UI_RightClick;
        /// <summary>
        /// Returns the cached UI map. Enable, Disable, enabled and the implicit conversion all
        /// route through this call.
        /// </summary>
        public InputActionMap Get() { return m_Wrapper.m_UI; }
        /// <summary>
        /// Enables only the UI map. The Player map is left untouched, so turning it off while a
        /// menu is open has to be done separately.
        /// </summary>
        public void Enable() { Get().Enable(); }
        /// <summary>
        /// Disables only the UI map and leaves the Player map as it was.
        /// </summary>
        public void Disable() { Get().Disable(); }
        /// <summary>
        /// Reflects the shared UI map, so every copy of the struct reports the same enabled state.
        /// </summary>
        public bool enabled => Get().enabled;
        /// <summary>
        /// Lets a UIActions value be used where an InputActionMap is expected, by handing over the
        /// cached UI map.
        /// </summary>
        public static implicit operator InputActionMap(UIActions set) { return set.Get(); }
    }
    /// <summary>
    /// Creates a fresh struct on each read, pointing at this instance. Every struct it creates
    /// controls the same UI map.
    /// </summary>
    public UIActions @UI => new UIActions(this);
}

// Stand-in for the host game: its network manager, managers and the components of a player object,
// with the fields and methods that the plug-in reads and patches. Commands run their server side
// directly, as on a listen host. What the game itself does is kept to the plainest form that lets
// the plug-in's checks be seen: a command changes the state it names, and PlayerMove moves the
// player by its rigidbody's velocity over flat ground at height 0.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using Mirror.FizzySteam;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

public class AtlyssNetworkManager : MonoBehaviour
{
    public static AtlyssNetworkManager _current;
    public bool _soloMode;

    private void Awake()
    {
        _current = this;
    }

    // Hosting starts: the server, its local connection and the Steam transport.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartServer()
    {
        NetworkServer.active = true;
        NetworkServer.localConnection = NetworkServer.OnTransportConnected(0, "localhost");
        NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
        NextServer.CreateServer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStopClient()
    {
        Player._mainPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnServerDisconnect(NetworkConnectionToClient _conn)
    {
        NetworkServer.DestroyPlayerForConnection(_conn);
    }

    // The player object of a connection; the local connection's is the host's own player.
    public Player OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        var go = new GameObject("_player(Clone)");
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<NetworkTransformBase>();
        Player player = go.AddComponent<Player>();
        bool host = conn == NetworkServer.localConnection;
        player._steamID = host ? SteamUser.LocalSteamID.ToString() : conn.address;
        player._nickname = "Player" + conn.connectionId;
        player._isHostPlayer = host;
        go.AddComponent<PlayerStats>();
        go.AddComponent<StatusEntity>();
        go.AddComponent<PlayerCasting>();
        go.AddComponent<PlayerCombat>();
        go.AddComponent<PlayerInventory>();
        go.AddComponent<PlayerMove>();
        NetworkServer.AddPlayerForConnection(conn, go);
        return player;
    }
}

public class StatLogics
{
    public int _maxMainLevel = 32;
    public int _attributePointsEachLevel = 2;
    public int _skillPointsEachLevel = 2;
}

public class GameManager : MonoBehaviour
{
    public static GameManager _current;
    public StatLogics _statLogics = new StatLogics();
    public Dictionary<string, ScriptableSkill> _cachedScriptableSkills = new Dictionary<string, ScriptableSkill>();

    private void Awake()
    {
        _current = this;
    }

    public ScriptableSkill Locate_Skill(string _tag)
    {
        return _cachedScriptableSkills.TryGetValue(_tag, out ScriptableSkill skill) ? skill : null;
    }
}

public struct SkillRankParams
{
    public float _baseCooldown;
    public int _skillPointCost;
}

public class ScriptableSkill : ScriptableObject
{
    public SkillRankParams _skillRankParams;
}

public struct SkillStruct
{
    public string _skillName;
    public bool _skillUnlocked;
}

public struct AttributeStruct
{
    public int _attributeValue;
}

public struct StatStruct
{
    public int _maxHealth;
    public int _maxStamina;
}

public class ItemData : ScriptableObject
{
    public string _itemName;
}

public class Player : NetworkBehaviour
{
    public static Player _mainPlayer;
    public string _steamID;
    public string _nickname;
    public bool _isHostPlayer;
}

public class PlayerStats : NetworkBehaviour
{
    public Player _player;
    public int _currentLevel = 1;
    public int _currentExp;
    public int _currentAttributePoints;
    public SyncList<AttributeStruct> _syncAttributes = new SyncList<AttributeStruct>();
    public StatStruct _statStruct = new StatStruct { _maxHealth = 100, _maxStamina = 100 };

    private void Awake()
    {
        _player = GetComponent<Player>();
        for (int i = 0; i < 4; i++)
            _syncAttributes.Add(new AttributeStruct { _attributeValue = 1 });
    }

    public int Network_currentExp
    {
        get => _currentExp;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _currentExp = value;
    }

    public int Network_currentLevel
    {
        get => _currentLevel;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _currentLevel = value;
    }

    // The game's own per-frame stat work is not stood in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    public void Cmd_ApplyAttributePoints(int[] _attributeValues, int[] _pointsSpent)
    {
        UserCode_Cmd_ApplyAttributePoints(_attributeValues, _pointsSpent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UserCode_Cmd_ApplyAttributePoints(int[] _attributeValues, int[] _pointsSpent)
    {
        for (int i = 0; i < _attributeValues.Length && i < _syncAttributes.Count; i++)
            _syncAttributes[i] = new AttributeStruct { _attributeValue = _attributeValues[i] };
        _currentAttributePoints -= _pointsSpent.Sum();
    }

    // Every attribute back to 1, and the points that the level grants handed back.
    public void Server_ResetAttributePoints()
    {
        for (int i = 0; i < _syncAttributes.Count; i++)
            _syncAttributes[i] = new AttributeStruct { _attributeValue = 1 };
        _currentAttributePoints = (_currentLevel - 1) * GameManager._current._statLogics._attributePointsEachLevel + 6;
    }

    // Every skill locked again.
    public void Server_ResetSkillPoints()
    {
        List<SkillStruct> skills = GetComponent<PlayerCasting>()._playerSkillStructs;
        for (int i = 0; i < skills.Count; i++)
            skills[i] = new SkillStruct { _skillName = skills[i]._skillName, _skillUnlocked = false };
    }
}

public class StatusEntity : NetworkBehaviour
{
    public int _currentHealth = 100;
    public int _currentStamina = 100;

    public int Network_currentHealth { get => _currentHealth; set => _currentHealth = value; }
    public int Network_currentStamina { get => _currentStamina; set => _currentStamina = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cmd_RevivePlayer(StatusEntity _statusEntity)
    {
        _statusEntity.Network_currentHealth = _statusEntity.GetComponent<PlayerStats>()._statStruct._maxHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cmd_ReplenishAll()
    {
        StatStruct max = GetComponent<PlayerStats>()._statStruct;
        Network_currentHealth = max._maxHealth;
        Network_currentStamina = max._maxStamina;
    }
}

public class PlayerCasting : NetworkBehaviour
{
    public float _cooldownMod;
    public ScriptableSkill _currentCastSkill;
    public bool _isCasting;
    public List<SkillStruct> _playerSkillStructs = new List<SkillStruct>();

    // The game's own per-frame casting work is not stood in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Server_CastSkill()
    {
        _isCasting = _currentCastSkill != null;
    }

    public void Server_InterruptCast()
    {
        _currentCastSkill = null;
        _isCasting = false;
    }

    public void Cmd_QuerySkillStructs(SkillStruct[] _skillStructs)
    {
        UserCode_Cmd_QuerySkillStructs(_skillStructs);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UserCode_Cmd_QuerySkillStructs(SkillStruct[] _skillStructs)
    {
        _playerSkillStructs = _skillStructs.ToList();
    }
}

public class PlayerCombat : NetworkBehaviour
{
    public bool _isUsingAltWeapon;
    public bool _isBlocking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cmd_QuickSwapWeapon()
    {
        _isUsingAltWeapon = !_isUsingAltWeapon;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cmd_ApplyBlockCondition(bool _isTrue)
    {
        _isBlocking = _isTrue;
    }
}

public class PlayerInventory : NetworkBehaviour
{
    public List<ItemData> _heldItems = new List<ItemData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Cmd_UseConsumable(ItemData _itemData)
    {
        UserCode_Cmd_UseConsumable__ItemData(_itemData);
    }

    // A held consumable is used up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_Cmd_UseConsumable__ItemData(ItemData _itemData)
    {
        _heldItems.Remove(_itemData);
    }
}

public class PlayerMove : NetworkBehaviour
{
    private const float Gravity = 20f;
    public float _movSpeed = 40f;
    public float _jumpPower = 12f;

    public float Network_movSpeed { get => _movSpeed; set => _movSpeed = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (isLocalPlayer)
            Player._mainPlayer = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        Vector3 velocity = body.velocity;
        if (body.useGravity && !RayGroundCheck())
            velocity.y -= Gravity * Time.deltaTime;
        Vector3 position = transform.position + velocity * Time.deltaTime;
        if (body.useGravity && position.y < 0)
        {
            position.y = 0;
            velocity.y = 0;
        }
        body.velocity = velocity;
        transform.position = position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init_Jump()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        body.velocity = new Vector3(body.velocity.x, _jumpPower, body.velocity.z);
    }

    public bool RayGroundCheck()
    {
        return transform.position.y <= 0.01f;
    }
}

public class HC_PeerListEntry
{
    public NetworkIdentity _netId;
}

public class HostConsole : MonoBehaviour
{
    public static HostConsole _current;
    public List<HC_PeerListEntry> _peerListEntries = new List<HC_PeerListEntry>();
    public HC_PeerListEntry _selectedPeerEntry;
    public List<string> _bannedSteamIDs = new List<string>();

    private void Awake()
    {
        _current = this;
    }

    // Bans the selected peer's Steam ID and drops its connection.
    public void Ban_Peer()
    {
        if (_selectedPeerEntry == null)
            return;
        NetworkIdentity identity = _selectedPeerEntry._netId;
        _bannedSteamIDs.Add(identity.GetComponent<Player>()._steamID);
        _peerListEntries.Remove(_selectedPeerEntry);
        _selectedPeerEntry = null;
        identity.connectionToClient?.Disconnect();
    }
}

public class DeathPromptManager : MonoBehaviour
{
    private Button _useTearButton;

    private void Awake()
    {
        _useTearButton = gameObject.AddComponent<Button>();
        _useTearButton.onClick.AddListener(Init_UseTear);
    }

    // The tear button revives the local player.
    private void Init_UseTear()
    {
        if (Player._mainPlayer != null)
            Player._mainPlayer.GetComponent<StatusEntity>().Cmd_ReplenishAll();
    }
}

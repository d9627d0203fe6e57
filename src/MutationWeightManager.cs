/*
 * Keeps adjustable selection weights for each strain and each element type, all starting at
 * baseWeight. A skill prefab is rated by multiplying its strain weight by its element weight. The
 * dictionaries hold the real values; strainList and elementList are rebuilt copies for display in
 * the Inspector after every change.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MutationWeightManager : MonoBehaviour
{
    public static MutationWeightManager Instance;

    /// <summary>
    /// Unity does not serialize dictionaries, so each pair is copied into this struct for the
    /// Inspector lists.
    /// </summary>
    [System.Serializable]
    public struct WeightDisplay<T>
    {
        public T type;
        public float weight;
    }

    [Header("实时分类权重预览 (只读)")]
    public List<WeightDisplay<strain>> strainList = new List<WeightDisplay<strain>>();

    [Header("实时属性权重预览 (只读)")]
    public List<WeightDisplay<ElementType>> elementList = new List<WeightDisplay<ElementType>>();

    public Dictionary<strain, float> strainWeights = new Dictionary<strain, float>();
    public Dictionary<ElementType, float> elementWeights = new Dictionary<ElementType, float>();

    [Header("配置参数")]
    public float baseWeight = 10f; // 初始权重

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else Destroy(gameObject);

        InitWeights();
    }

    private void InitWeights()
    {
        // 初始化字典
        strainWeights[strain.Red] = baseWeight;
        strainWeights[strain.Blue] = baseWeight;
        strainWeights[strain.Green] = baseWeight;
        elementWeights[ElementType.Burn] = baseWeight;
        elementWeights[ElementType.Ice] = baseWeight;
        elementWeights[ElementType.Lightning] = baseWeight;
        elementWeights[ElementType.Nuclear] = baseWeight;
        elementWeights[ElementType.Wind] = baseWeight;
        elementWeights[ElementType.Normal] = baseWeight;

        SyncToInspector();
    }

    private void SyncToInspector()
    {
        // 将字典转为 List 以便 Inspector 显示
        strainList = strainWeights.Select(kvp => new WeightDisplay<strain> { type = kvp.Key, weight = kvp.Value }).ToList();
        elementList = elementWeights.Select(kvp => new WeightDisplay<ElementType> { type = kvp.Key, weight = kvp.Value }).ToList();
    }

    // 提升权重的方法
    public void AddStrainWeight(strain s, float amount)
    {
        // Unknown keys are skipped without a refresh; amount is added as given, so a negative
        // value lowers the weight.
        if (strainWeights.ContainsKey(s))
        {
            strainWeights[s] += amount;
            SyncToInspector();
        }
    }

    public void AddElementWeight(ElementType e, float amount)
    {
        if (elementWeights.ContainsKey(e))
        {
            elementWeights[e] += amount;
            SyncToInspector();
        }
    }

    // 计算某个技能的总权重（Strain权重 × Element权重）
    public float GetSkillTotalWeight(GameObject skillPrefab)
    {
        var skillScript = skillPrefab.GetComponent<UpgradeSkill_Basic>();
        if (skillScript == null)
            return 0f;

        // Example with baseWeight 10: a Red skill scores 10 x 10 = 100, and after
        // AddStrainWeight(Red, 5) it scores 15 x 10 = 150. A strain or element outside the
        // initialized keys makes the indexer throw KeyNotFoundException.
        float s_weight = strainWeights[skillScript.myStrain];
        float e_weight = elementWeights[skillScript.skillElementType];
        float totalWeight = s_weight * e_weight;

        return totalWeight;
    }
}

/*
 * Handles a drop onto the mod warehouse area. When the dragged object carries a weapon mod slot,
 * that slot's mod is uninstalled from its weapon and the slot's swap clip plays. The slot and the
 * parent display manager then refresh.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class UI_ModWarehouseDropZone : MonoBehaviour, IDropHandler
{
    public void OnDrop(PointerEventData eventData)
    {
        // 寻找掉入区域的物体是否是武器词条插槽
        UI_WeaponModSlot sourceSlot;
        if (eventData.pointerDrag.TryGetComponent<UI_WeaponModSlot>(out sourceSlot))
        {   
            // 执行卸载逻辑
            sourceSlot.GetWeapon()._modManager.UninstallMod(sourceSlot.GetSlotIndex());
            
            if(sourceSlot.uiSwap != null)
            {
                AudioManager.Instance.PlaySFX(sourceSlot.uiSwap.name, 0.4f);
            }

            // 刷新自身显示
            sourceSlot.RefreshDisplay();
            // 刷新整体UI
            GetComponentInParent<WeaponMod_Display_Manager>().RefreshUI();
        }
    }
}

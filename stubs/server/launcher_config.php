{
  "countdown": {
    "enabled": true,
    "title": "ABERTURA • 01/03/2027 18:00",
    "targetUtc": "2027-03-01T21:00:00Z",
    "liveText": "SERVIDOR ABERTO!"
  },
  "rushCard": {
    "enabled": true,
    "title": "RUSH DE VERÃO",
    "subtitle": "PRÊMIOS PARA O TOP LEVEL",
    "dateRange": "01/03/2027 até 31/03/2027",
    "description": "Chegue ao topo no primeiro mês e ganhe prêmios.",
    "sectionTitle": "PRÊMIOS",
    "footer": "Regras no site do servidor de teste.",
    "prizes": [
      { "badge": "1º", "title": "Campeão de Level", "prize": "R$ 1.000", "color": "#F59E0B" },
      { "badge": "2º", "title": "Vice de Level", "prize": "R$ 400", "color": "#94A3B8" }
    ]
  },
  "packs": [
    { "title": "PACK BRONZE", "subtitle": "TESTE", "coinsLine": "100 Coins", "bonusLine": "Bônus de teste",
      "priceText": "R$ 10,00", "buyUrl": "@SERVER@/?pack=bronze", "accentColor": "#F97316",
      "leftItems": ["1 Dia de VIP"], "rightItems": ["1x Mystery Bag"] },
    { "title": "PACK PRATA", "subtitle": "TESTE", "coinsLine": "200 Coins", "bonusLine": "Bônus de teste",
      "priceText": "R$ 20,00", "buyUrl": "@SERVER@/?pack=prata", "accentColor": "#CBD5E1",
      "leftItems": ["3 Dias de VIP"], "rightItems": ["2x Mystery Bag"] },
    { "title": "PACK OURO", "subtitle": "TESTE", "coinsLine": "400 Coins", "bonusLine": "Bônus de teste",
      "priceText": "R$ 40,00", "buyUrl": "not-a-link", "accentColor": "#FACC15",
      "leftItems": ["7 Dias de VIP"], "rightItems": ["4x Mystery Bag"] },
    { "title": "PACK DIAMANTE", "subtitle": "TESTE", "coinsLine": "800 Coins", "bonusLine": "Bônus de teste",
      "priceText": "R$ 80,00", "buyUrl": "@SERVER@/?pack=diamante", "accentColor": "#22D3EE",
      "leftItems": ["30 Dias de VIP"], "rightItems": ["8x Mystery Bag"] }
  ],
  "backgroundUrl": "@SERVER@/client/launcher_bg.jpg",
  "backgroundHash": "stub-bg-1"
}

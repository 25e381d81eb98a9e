Shader "Ember/FactorySmoke" {}
